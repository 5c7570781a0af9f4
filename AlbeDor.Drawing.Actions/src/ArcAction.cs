using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Offset;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ThreeJs4Net;
using Vector2 = AlbeDor.MathLib.Vector2;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Initilize registers an instance made by the private constructor as the action for the Arc
    /// element type, while an instance made with a document editor carries one ARC command. In a
    /// command run the fields below are filled stage by stage and read by the drawing overrides
    /// between prompts. Several stages and the preview code test the same fields for null, so
    /// setting a field earlier or later changes which guide or preview is drawn.
    /// </summary>
    public class ArcAction : Curve2dAction
    {
        /// <summary>
        /// 弧线创建方法：
        /// 1.三点创建弧线createArc3p
        /// 2.起点,圆心,端点（默认逆时针绘制）
        /// 3.起点,圆心,角度
        /// 4.起点,圆心,长度
        /// 5.起点,端点,角度
        /// 6.起点,端点,方向
        /// 7.起点,端点,半径
        /// 8.圆心,起点,端点
        /// 9.圆心,起点,角度
        /// 10.圆心,起点,长度
        /// 11.端 点,圆心点
        /// </summary>
        public static new string CommandName;

        /// <summary>
        /// 弧线的创建的方法：三点，起点、圆心、端点，起点、圆心、角度，起点、圆心、长度，起点、端点、插入点，起点、端点、角度，起点、端点、方向，起点、端点、半径，圆心、起点、端点，圆心、起点、角度，圆心、起点、长度
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[]{
            new LcCreateMethod()
            {
                // The order of this array matters: stages call SetCurMethod(CreateMethods, n) with
                // fixed indices, where 0 is CreateARC, 1 PCE, 2 PCA, 3 PCL, 4 PEA, 5 PED, 6 PER, 7
                // CPE, 8 CPA, 9 CPL, 10 PEC and 11 CONTINUE. Inserting an entry shifts every later
                // index and changes which prompts appear. Every entry but CONTINUE has three
                // steps, read by SetCurStep with indices 0 to 2, while CONTINUE has only index 0.
                // GetMethod matches on Name, so names must stay distinct.
                Name = "CreateARC",
                Description = "三点创建弧线",
                Steps = new LcCreateStep[]{
                    new LcCreateStep() { Name = "Step0", Options = "ARC 指定圆弧的起点或 [圆心(C)]: " },
                    new LcCreateStep() { Name = "Step1", Options = "ARC 指定圆弧的第二个点或 [圆心(C) 端点(E)]: " },
                    new LcCreateStep() { Name = "Step2", Options = "ARC 指定圆弧的端点: " },
                }
            },
            new LcCreateMethod()
            {
                Name = "PCE",
                Description= "起点,圆心,端点",
                Steps = new LcCreateStep[]{
                    new LcCreateStep() { Name = "Step0", Options = "ARC 指定圆弧的起点或 [圆心(C)]: " },
                    new LcCreateStep() { Name = "Step1", Options = "ARC 指定圆弧的圆心: " },
                    new LcCreateStep() { Name = "Step2", Options = "ARC 指定圆弧的端点(按住 Ctrl 键以切换方向)或 [角度(A) 弦长(L)]: " },
                }
            },
             new LcCreateMethod()
            {
                Name = "PCA",
                Description= "起点,圆心,角度",
                Steps = new LcCreateStep[]{
                    new LcCreateStep() { Name = "Step0", Options = "ARC 指定圆弧的起点或 [圆心(C)]: " },
                    new LcCreateStep() { Name = "Step1", Options = "ARC 指定圆弧的圆心: " },
                    new LcCreateStep() { Name = "Step2", Options = "ARC 指定夹角(按住 Ctrl 键以切换方向): " },
                }
            },
            new LcCreateMethod()
            {
                Name = "PCL",
                Description= "起点,圆心,长度",
                Steps = new LcCreateStep[]{
                    new LcCreateStep() { Name = "Step0", Options = "ARC 指定圆弧的起点或 [圆心(C)]: " },
                    new LcCreateStep() { Name = "Step1", Options = "ARC 指定圆弧的圆心: " },
                    new LcCreateStep() { Name = "Step2", Options = "ARC 指定弦长(按住 Ctrl 键以切换方向): " },
                }
            },
            new LcCreateMethod()
            {
                 Name = "PEA",
                Description= "起点,端点,角度",
                Steps = new LcCreateStep[]{
                    new LcCreateStep() { Name = "Step0", Options = "ARC 指定圆弧的起点或 [圆心(C)]: " },
                    new LcCreateStep() { Name = "Step1", Options = "ARC 指定圆弧的端点: " },
                    new LcCreateStep() { Name = "Step2", Options = "ARC 指定夹角(按住 Ctrl 键以切换方向): " },
                }
            },
            new LcCreateMethod()
            {
                Name = "PED",
                Description= "起点,端点,方向",
                Steps = new LcCreateStep[]{
                    new LcCreateStep() { Name = "Step0", Options = "ARC 指定圆弧的起点或 [圆心(C)]: " },
                    new LcCreateStep() { Name = "Step1", Options = "ARC 指定圆弧的端点: " },
                    new LcCreateStep() { Name = "Step2", Options = "ARC 指定圆弧起点的相切方向(按住 Ctrl 键以切换方向): " },
                }
            },
              new LcCreateMethod()
            {
                Name = "PER",
                Description= "起点,端点,半径",
                Steps = new LcCreateStep[]{
                    new LcCreateStep() { Name = "Step0", Options = "ARC 指定圆弧的起点或 [圆心(C)]: " },
                    new LcCreateStep() { Name = "Step1", Options = "ARC 指定圆弧的端点: " },
                    new LcCreateStep() { Name = "Step2", Options = "ARC 指定圆弧的半径(按住 Ctrl 键以切换方向): " },
                }
            },
              new LcCreateMethod()
            {
                Name = "CPE",
                Description= "圆心,起点,端点",
                Steps = new LcCreateStep[]{
                    new LcCreateStep() { Name = "Step0", Options = "ARC 指定圆弧的圆心: " },
                    new LcCreateStep() { Name = "Step1", Options = "ARC 指定圆弧的起点: " },
                    new LcCreateStep() { Name = "Step2", Options = "ARC 指定圆弧的端点(按住 Ctrl 键以切换方向)或 [角度(A) 弦长(L)]: " },

                }
            },
              new LcCreateMethod()
            {
                Name = "CPA",
                Description= "圆心,起点,角度",
                Steps = new LcCreateStep[]{
                    new LcCreateStep() { Name = "Step0", Options = "ARC 指定圆弧的圆心: " },
                    new LcCreateStep() { Name = "Step1", Options = "ARC 指定圆弧的起点: " },
                    new LcCreateStep() { Name = "Step2", Options = "ARC 指定夹角(按住 Ctrl 键以切换方向): "},
                }
            },
            new LcCreateMethod()
            {
                Name = "CPL",
                Description= "圆心,起点,长度",
                Steps = new LcCreateStep[]{
                    new LcCreateStep() { Name = "Step0", Options = "ARC 指定圆弧的圆心: " },
                    new LcCreateStep() { Name = "Step1", Options = "ARC 指定圆弧的起点: "},
                    new LcCreateStep() { Name = "Step2", Options = "ARC 指定弦长(按住 Ctrl 键以切换方向): "},
                }
            },
            new LcCreateMethod()
            {
                Name = "PEC",
                Description= "起点,端点,中心点",
                Steps = new LcCreateStep[]{
                    new LcCreateStep() { Name = "Step0", Options = "ARC 指定圆弧的起点: " },
                    new LcCreateStep() { Name = "Step1", Options = "ARC 指定圆弧的端点: " },
                    new LcCreateStep() { Name = "Step2", Options = "ARC 指定圆弧的中心点(按住 Ctrl 键以切换方向)"
                    + "或[角度(A)方向(D)半径(R)]: "},
                }
            },
            new LcCreateMethod()
            {
                Name = "CONTINUE",
                Description = "连续",
                Steps = new LcCreateStep[]{
                    new LcCreateStep() { Name = "Step0", Options = "ARC 指定圆弧的端点(按住 Ctrl 键以切换方向): " },
                 }
            },
        };

        /// <summary>
        /// The four picked points are shared by every stage, preview and CreateArc, and are null
        /// until a stage assigns them; the drawing code uses that null state to tell how far the
        /// user has got. Their roles depend on the method: midPoint is the second point for
        /// three-point input, the end point for PEA and PED, and the radius point for PER, while
        /// endPoint holds the direction point in PED.
        /// </summary>
        private Vector2 startPoint;
        private Vector2 endPoint;
        private Vector2 midPoint;
        private Vector2 center;
        /// <summary>
        /// Third point used by CreateArc's ped, pea and per branches after a method switch; it is
        /// assigned only in the option branches of InputPeaAngleAsync and InputPedDirectionAsync.
        /// </summary>
        private Vector2 temendpoint;
        /// <summary>
        /// A typed whole number lands in one of these three fields, and temArg records which one: A
        /// for temangle, L for temlength, R for temRadius. CreateArc then calls the overload that
        /// takes the number instead of a picked point, for example CreatePCL(startPoint, center,
        /// temlength) after a chord length was typed.
        /// </summary>
        private double temangle;
        private double temlength;
        private double temRadius;
        /// <summary>
        /// _methodName holds the Name of the method being run and is the first value CreateArc,
        /// DrawTemp, DrawAuxLines and DrawAuxArc branch on. tempname is a lower-case tag (pce, pca,
        /// pcl, pec, pea, ped or per) set when an option letter switches methods part-way through;
        /// the three-point branches exclude these tags, so once one is set the tagged branch takes
        /// over even though _methodName may still be CreateARC.
        /// </summary>
        private string _methodName;
        private string tempname;
        private string temArg;
        /// <summary>
        /// Shared out target of every int.TryParse in the stages. Stages that accept a typed number
        /// after leaving their loop, such as InputPeaAngleAsync and InputCpaStartAsync, copy it
        /// into temangle, so it must still hold the last successful parse when the loop breaks.
        /// </summary>
        private int number;
        private bool arcLengthBool;
        private InputResult cpl_result0;
        private InputResult cpl_result1;
        /// <summary>
        /// Static, so one value is shared by every ArcAction instance and survives from one ARC
        /// command to the next. CreateArc writes the end the user finished at, and
        /// GetLastEleDirection compares stored arcs against it to decide which end a CONTINUE arc
        /// starts from.
        /// </summary>
        private static Vector2 arcLastPoint;
        /// <summary>
        /// Cursor position, copied from inputer.InputP at the start of each DrawAuxLines and
        /// DrawTemp call and passed on to the guide and preview helpers.
        /// </summary>
        private Vector2 mp;
        /// <summary>
        /// lastEle is the element last looked at by the backward search in InputContinueAsync.
        /// direction is the tangent at its end, or null when GetLastEleDirection does not support
        /// that element type, and DrawTemp leaves out the CONTINUE preview while it is null.
        /// </summary>
        private LcElement lastEle;
        private Vector2 direction;
        /// <summary>
        /// Set by InputPceCenterAsync when a zero or negative whole number is typed with an Extent.
        /// InputPceEndAsync reports it and ends the command.
        /// </summary>
        private bool PCE_input20;
        private Vector2 PER_result0;
        private Vector2 PER_result1;
        private Vector2 PER_result2;
        private bool PER_MinRadius;
        private DrawArcType drawArcType;
        /// <summary>
        /// The LcCreateMethod whose step prompts are shown. Entry stages reset it through
        /// SetCurMethod and GetMethod, and continuation stages read it as the previous stage left
        /// it; for example, PceCenter prompts with whatever PceStart or the three-point C option
        /// stored here.
        /// </summary>
        private LcCreateMethod curMethod;

        /// <summary>
        /// Created in ExecCreate for each command run, so it is null on an instance that never ran
        /// ExecCreate; the drawing overrides read it with ?., which yields a null cursor point in
        /// that case.
        /// </summary>
        private PointInputer inputer { get; set; }

        public enum DrawArcType
        {
            ArcCenter = 0,
            ArcThreePoint = 1,
        }

        /// <summary>
        /// 创建弧线时的输入阶段
        /// </summary>
        private enum ArcStage
        {
            /// <summary>
            /// End and Abort never reach ExecStage. The loop in ExecCreate returns on Abort without
            /// calling EndCreating and leaves on End before calling it. Every other value names one
            /// Input method.
            /// </summary>
            End,
            Abort,
            /// <summary>
            /// Values ending in Start are entry points that collect the first points and, in most
            /// cases, hand on to a later value. PecEnd, PceCenter and the Angle, Length, Direction,
            /// Radius and End values are continuation stages that depend on points an earlier stage
            /// stored.
            /// </summary>
            ThreePoint,
            PecEnd,
            PceStart,
            PceCenter,
            PceEnd,
            PcaStart,
            PcaAngle,
            PclStart,
            PclLength,
            PeaStart,
            PeaAngle,
            PedStart,
            PedDirection,
            PerStart,
            PerRadius,
            CpeStart,
            CpeEnd,
            CpaStart,
            CplStart,
            Continue,
        }

        /// <summary>
        /// Stores the instance in ElementActions.Arc and adds that same instance to
        /// LcDocument.ElementActions under BuiltinElementType.Arc, so both lookups return one
        /// object.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.Arc = new ArcAction();
            LcDocument.ElementActions.Add(BuiltinElementType.Arc, ElementActions.Arc);
        }

        /// <summary>
        /// Private. Within this class only Initilize uses it, and it passes no document editor to
        /// the base class.
        /// </summary>
        private ArcAction()
        {
        }
        /// <summary>
        /// Both guide fields are reset, so guides left by an earlier command are not drawn.
        /// </summary>
        public ArcAction(IDocumentEditor docEditor) : base(docEditor)
        {
            // The command name is written to the command line as soon as the action is
            // constructed, before ExecCreate runs.
            commandCtrl.WriteInfo("命令：ARC");
            AuxiliaryLine2D = null;
            AuxiliaryArc2D = null;
        }
        /// <summary>
        /// 获取创建弧线的方法
        /// </summary>
        /// <param name="method"></param>
        /// <returns></returns>
        LcCreateMethod GetMethod(string method)
        {
            // A null or unknown name falls back to the three-point method, CreateMethods[0].
            if (method is null) return CreateMethods[0];
            // Matching is exact and case-sensitive, so "pce" or "Pce" finds nothing and the
            // command falls back to three-point input. If two entries shared a Name,
            // FirstOrDefault would return the first one.
            var createMethod = CreateMethods.FirstOrDefault(m => m.Name == method);
            if (createMethod is null) return CreateMethods[0];
            return createMethod;
        }

        /// <summary>
        /// 绘制弧线,有多种绘制方法
        /// </summary>
        /// <param name="args"></param>
        public async void ExecCreate(string[] args = null)
        {
            // StartCreating is awaited before any field is read. The method is async void, so
            // callers cannot wait for the command to finish.
            await StartCreating();
            //确定主方法：默认三点创建
            string _createMethodName = "CreateARC";
            // Only args[0] is read. An unrecognised name still reaches GetMethod, which turns it
            // into CreateARC; for args {"XYZ"}, curMethod.Name is CreateARC and the first stage
            // below is ThreePoint.
            if (args != null && args.Length > 0)
            {
                _createMethodName = args[0];
            }
            curMethod = GetMethod(_createMethodName);
            _methodName = curMethod.Name;
            // A new inputer for each run. Each stage awaits its Execute for one answer, and the
            // preview code reads its InputP as the cursor.
            inputer = new PointInputer(this.docEditor);

            ArcStage stage;
            // The first stage is chosen from curMethod.Name, not from the raw argument. PEC has no
            // branch of its own, so a PEC request starts in ThreePoint like CreateARC and only
            // reaches PecEnd through the E option at the second prompt.
            if (curMethod.Name == "PCE")
            {
                stage = ArcStage.PceStart;
            }
            else if (curMethod.Name == "PCA")
            {
                stage = ArcStage.PcaStart;
            }
            else if (curMethod.Name == "PCL")
            {
                stage = ArcStage.PclStart;
            }
            else if (curMethod.Name == "PEA")
            {
                stage = ArcStage.PeaStart;
            }
            else if (curMethod.Name == "PED")
            {
                stage = ArcStage.PedStart;
            }
            else if (curMethod.Name == "PER")
            {
                stage = ArcStage.PerStart;
            }
            else if (curMethod.Name == "CPE")
            {
                stage = ArcStage.CpeStart;
            }
            else if (curMethod.Name == "CPA")
            {
                stage = ArcStage.CpaStart;
            }
            else if (curMethod.Name == "CPL")
            {
                stage = ArcStage.CplStart;
            }
            else if (curMethod.Name == "CONTINUE")
            {
                stage = ArcStage.Continue;
            }
            else
            {
                stage = ArcStage.ThreePoint;
            }

            // Each stage returns the next one. Abort returns without EndCreating, while End leaves
            // the loop and calls it.
            while (stage != ArcStage.End)
            {
                if (stage == ArcStage.Abort)
                {
                    return;
                }
                // Each await runs one prompt stage until it returns. A three-point run that
                // answers C at the second prompt goes ThreePoint, PceCenter, PceEnd and then End,
                // so EndCreating runs once at the end.
                stage = await ExecStage(stage);
            }

            // Reached after End, including an End returned after a stage called Cancel on a null
            // result, so in that case both Cancel and EndCreating run.
            EndCreating();
        }

        private Task<ArcStage> ExecStage(ArcStage stage)
        {
            // One case per stage method. A new ArcStage value must get a case here for its method
            // to be reached.
            switch (stage)
            {
                case ArcStage.ThreePoint: return InputThreePointAsync();
                case ArcStage.PecEnd: return InputPecEndAsync();
                case ArcStage.PceStart: return InputPceStartAsync();
                case ArcStage.PceCenter: return InputPceCenterAsync();
                case ArcStage.PceEnd: return InputPceEndAsync();
                case ArcStage.PcaStart: return InputPcaStartAsync();
                case ArcStage.PcaAngle: return InputPcaAngleAsync();
                case ArcStage.PclStart: return InputPclStartAsync();
                case ArcStage.PclLength: return InputPclLengthAsync();
                case ArcStage.PeaStart: return InputPeaStartAsync();
                case ArcStage.PeaAngle: return InputPeaAngleAsync();
                case ArcStage.PedStart: return InputPedStartAsync();
                case ArcStage.PedDirection: return InputPedDirectionAsync();
                case ArcStage.PerStart: return InputPerStartAsync();
                case ArcStage.PerRadius: return InputPerRadiusAsync();
                case ArcStage.CpeStart: return InputCpeStartAsync();
                case ArcStage.CpeEnd: return InputCpeEndAsync();
                case ArcStage.CpaStart: return InputCpaStartAsync();
                case ArcStage.CplStart: return InputCplStartAsync();
                case ArcStage.Continue: return InputContinueAsync();
                // Unlisted stages end the command.
                default: return Task.FromResult(ArcStage.End);
            }
        }

        /// <summary>
        /// 三点创建弧线
        /// </summary>
        private async Task<ArcStage> InputThreePointAsync()
        {
            InputResult inputResult0;
            while (true)
            {
                // On each pass of this retry loop, curMethod is first set by index through
                // SetCurMethod, which supplies the step prompt, and is then reassigned by name to
                // the CreateARC entry. _methodName is set here because the drawing code tests it
                // while Execute is waiting.
                curMethod = SetCurMethod(CreateMethods, 0);
                var methodStepArcN30 = SetCurStep(curMethod, 0);
                curMethod = GetMethod("CreateARC");
                _methodName = curMethod.Name;
                inputer.InputSystem.DynamicInput.SetInputCoordinate();//设置当前的输入系统为坐标输入
                // Awaits one user answer. The result can carry a picked or typed point in ValueX,
                // raw text in Option, and an Extent point that the numeric branch below falls back
                // on.
                inputResult0 = await inputer.Execute(methodStepArcN30.Options);
                // Cancellation is checked before the null result. A cancelled prompt returns
                // Abort, so ExecCreate returns without EndCreating; a null result returns End, so
                // EndCreating still runs.
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult0 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                // A typed or picked point ends the loop. A number with an Extent is taken as a
                // point derived by the input system, while a number without one is rejected.
                if (inputResult0.ValueX != null)
                {
                    break;
                }
                else if (inputResult0.Option != null && (inputResult0.Option.Trim(new char[] { ',' })).ToUpper() == "C")
                {
                    // The option text was trimmed of commas and upper-cased, so "c" and "c," both
                    // lead here. Jumping to CpeStart discards nothing, since startPoint is not yet
                    // set, and the next prompt asks for the centre.
                    return ArcStage.CpeStart;
                }
                else if (int.TryParse(inputResult0.Option, out number))
                {
                    if (inputResult0.Extent != null)
                    {
                        inputResult0.ValueX = (Vector2)inputResult0.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("需要点或选项关键字");
                }
            }

            // ValueX is non-null here because every break follows either a non-null ValueX or a
            // copy from Extent.
            startPoint = (Vector2)inputResult0.ValueX;
            InputResult inputResult1;
            while (true)
            {
                drawArcType = DrawArcType.ArcThreePoint;
                var methodStepArcN31 = SetCurStep(curMethod, 1);
                // The second point is taken in length-angle mode, while the first was taken in
                // coordinate mode; the third prompt below uses length-angle mode as well.
                inputer.InputSystem.DynamicInput.SetInputLengthAngle();//设置当前的输入系统为极坐标输入
                inputResult1 = await inputer.Execute(methodStepArcN31.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult1 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                // C keeps the first point as startPoint and switches to the PCE flow, whose next
                // prompt asks for the centre; E switches to the PEC flow, which asks for the end
                // point and then the centre. These option tests upper-case the text but do not
                // trim commas, unlike the first prompt.
                if (inputResult1.ValueX != null)
                {
                    break;
                }
                else if (inputResult1.Option != null && (inputResult1.Option).ToUpper() == "C")
                {
                    //切换到起点、圆心、端点的输入
                    tempname = "pce";
                    // From here on tempname takes over from _methodName, which is still
                    // "CreateARC", in every branch test.
                    curMethod = SetCurMethod(CreateMethods, 1);
                    // PceCenter prompts from curMethod as set just above. With tempname now pce,
                    // the previews follow the pce blocks and the three-point blocks are skipped.
                    return ArcStage.PceCenter;
                }
                else if (inputResult1.Option != null && (inputResult1.Option).ToUpper() == "E")
                {
                    //切换到起点、端点、中心点的输入
                    tempname = "pec";
                    // Index 10 is the PEC entry. PecEnd reads its steps 1 and 2, skipping the
                    // start-point step already answered here.
                    curMethod = SetCurMethod(CreateMethods, 10);
                    return ArcStage.PecEnd;
                }
                else if (int.TryParse(inputResult1.Option, out number))
                {
                    if (inputResult1.Extent != null)
                    {
                        inputResult1.ValueX = (Vector2)inputResult1.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("需要点或选项关键字");
                }
            }

            // Once midPoint is set, DrawAuxLines starts its guide from this point, and DrawTemp
            // begins drawing the three-point arc through startPoint, midPoint and the cursor.
            midPoint = (Vector2)inputResult1.ValueX;
            InputResult inputResult2;
            while (true)
            {
                var methodStepArcN32 = SetCurStep(curMethod, 2);
                inputer.InputSystem.DynamicInput.SetInputLengthAngle();//设置当前的输入系统为极坐标输入
                inputResult2 = await inputer.Execute(methodStepArcN32.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult2 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult2.ValueX != null)
                {
                    break;
                }
                else if (int.TryParse(inputResult2.Option, out number))
                {
                    if (inputResult2.Extent != null)
                    {
                        inputResult2.ValueX = (Vector2)inputResult2.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("需要点或选项关键字");
                }
            }
            endPoint = (Vector2)inputResult2.ValueX;
            //三点位于同一水平线时不创建弧线
            if (startPoint.Y == endPoint.Y && startPoint.Y == midPoint.Y && midPoint.Y == endPoint.Y)
            {
                // Cancel followed by End means EndCreating also runs. For example (0,5), (3,5) and
                // (9,5) share Y = 5 and produce no arc.
                Cancel();
                return ArcStage.End;
            }

            // arcLastPoint is static, so CONTINUE in a later ArcAction instance can still find the
            // end of this arc.
            CreateArc(out arcLastPoint);
            return ArcStage.End;
        }

        /// <summary>
        /// 起点,端点,中心点：输入端点和中心点
        /// </summary>
        private async Task<ArcStage> InputPecEndAsync()
        {
            // Reached only from the E option of InputThreePointAsync, with startPoint set and
            // midPoint still null. It asks for the end point and then the centre, or lets the
            // second answer switch to angle, direction or radius input.
            InputResult inputResult0;
            while (true)
            {
                drawArcType = DrawArcType.ArcThreePoint;
                var methodStepArcN30 = SetCurStep(curMethod, 1);
                inputer.InputSystem.DynamicInput.SetInputCoordinate();//设置当前的输入系统为坐标输入
                inputResult0 = await inputer.Execute(methodStepArcN30.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult0 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult0.ValueX != null)
                {
                    break;
                }
                else if (int.TryParse(inputResult0.Option, out number))
                {
                    if (inputResult0.Extent != null)
                    {
                        inputResult0.ValueX = (Vector2)inputResult0.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("需要点或选项关键字");
                }
            }

            endPoint = (Vector2)inputResult0.ValueX;//输出的终点
            InputResult inputResult1;
            while (true)
            {
                // Step 2 of the method set by the E option carries the A, D and R choices; a point
                // given here is the centre.
                var methodStepArcN31 = SetCurStep(curMethod, 2);
                inputer.InputSystem.DynamicInput.SetInputLengthAngle();//设置当前的输入系统为极坐标输入
                inputResult1 = await inputer.Execute(methodStepArcN31.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult1 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult1.ValueX != null)
                {
                    break;
                }
                else if (inputResult1.Option != null && (inputResult1.Option).ToUpper() == "A")
                {
                    tempname = "pea";
                    curMethod = SetCurMethod(CreateMethods, 2);
                    // endPoint is already set and tempname becomes pea, so the option branch of
                    // PeaAngle and CreateArc's pea branch take over with startPoint and endPoint
                    // as the arc's two ends.
                    return ArcStage.PeaAngle;
                }
                else if (inputResult1.Option != null && (inputResult1.Option).ToUpper() == "D")
                {
                    tempname = "ped";
                    curMethod = SetCurMethod(CreateMethods, 3);
                    // PedDirection continues with endPoint set and tempname ped, and the next
                    // answer is the start direction.
                    return ArcStage.PedDirection;
                }
                else if (inputResult1.Option != null && (inputResult1.Option).ToUpper() == "R")
                {
                    tempname = "per";
                    curMethod = SetCurMethod(CreateMethods, 4);
                    // PerRadius continues with startPoint and endPoint already set, which are the
                    // fields the PER preview blocks test.
                    return ArcStage.PerRadius;
                }
                else if (int.TryParse(inputResult1.Option, out number))
                {
                    if (inputResult1.Extent != null)
                    {
                        inputResult1.ValueX = (Vector2)inputResult1.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("需要点或选项关键字");
                }
            }

            // With tempname pec and _methodName still CreateARC, CreateArc skips every earlier
            // branch, reaches its pec branch and calls CreatePCE(startPoint, center, endPoint,
            // false).
            center = (Vector2)inputResult1.ValueX;//输出的圆心
            CreateArc(out arcLastPoint);
            return ArcStage.End;
        }

        /// <summary>
        /// 起点,圆心,端点：输入起点
        /// </summary>
        private async Task<ArcStage> InputPceStartAsync()
        {
            // Entry stage for PCE. It collects only the start point and hands on to PceCenter.
            InputResult inputResult0;
            while (true)
            {
                // Same order as the three-point entry: the prompt comes from index 1, and then
                // curMethod and _methodName are reset to the PCE entry by name on every retry.
                curMethod = SetCurMethod(CreateMethods, 1);
                var methodStepArcN30 = SetCurStep(curMethod, 0);
                curMethod = GetMethod("PCE");
                _methodName = curMethod.Name;
                inputer.InputSystem.DynamicInput.SetInputCoordinate();//设置当前的输入系统为坐标输入
                inputResult0 = await inputer.Execute(methodStepArcN30.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult0 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult0.ValueX != null)
                {
                    break;
                }
                else if (inputResult0.Option != null && (inputResult0.Option.Trim(new char[] { ',' })).ToUpper() == "C")
                {
                    // C here also jumps to the centre-first entry before any point is stored.
                    return ArcStage.CpeStart;
                }
                else if (int.TryParse(inputResult0.Option, out number))
                {
                    if (inputResult0.Extent != null)
                    {
                        inputResult0.ValueX = (Vector2)inputResult0.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("需要点或选项关键字");
                }
            }

            startPoint = (Vector2)inputResult0.ValueX;
            return ArcStage.PceCenter;
        }

        /// <summary>
        /// 起点,圆心,端点：输入圆心
        /// </summary>
        private async Task<ArcStage> InputPceCenterAsync()
        {
            // Collects the centre. It is reached from PceStart or from the three-point C option,
            // and in both cases it uses curMethod as the previous stage left it for the step-1
            // prompt.
            InputResult inputResult1;
            while (true)
            {
                var methodStepArcN31 = SetCurStep(curMethod, 1);
                inputer.InputSystem.DynamicInput.SetInputLengthAngle();//设置当前的输入系统为极坐标输入
                inputResult1 = await inputer.Execute(methodStepArcN31.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult1 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult1.ValueX != null)
                {
                    break;
                }
                else if (int.TryParse(inputResult1.Option, out number))
                {
                    // A typed whole number counts only with an Extent. A value of 0 or below, for
                    // example -5, sets PCE_input20 and skips straight to PceEnd without storing a
                    // centre; a positive value takes the Extent as the centre.
                    if (inputResult1.Extent != null)
                    {
                        //半径为零或负数时记录无效输入
                        if (number < 0 || number == 0)
                        {
                            PCE_input20 = true;
                            return ArcStage.PceEnd;
                        }
                        inputResult1.ValueX = (Vector2)inputResult1.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    // Any other text, including option letters, is rejected and the centre prompt
                    // repeats.
                    inputer.WriteInfo("二维点无效");
                }
            }

            // With startPoint and center both set, DrawAuxLines moves its guide to run from the
            // centre and DrawTemp begins the PCE preview.
            center = (Vector2)inputResult1.ValueX;
            return ArcStage.PceEnd;
        }

        /// <summary>
        /// 起点,圆心,端点：输入端点
        /// </summary>
        private async Task<ArcStage> InputPceEndAsync()
        {
            // Collects the end point for the start-centre-end flows. The A and L options pass the
            // same startPoint and center on to the angle or chord-length stage.
            InputResult inputResult2;
            while (true)
            {
                var methodStepArcN32 = SetCurStep(curMethod, 2);
                // Angle mode for this prompt, after length-angle mode for the centre.
                inputer.InputSystem.DynamicInput.SetInputAngle();//设置当前的输入系统为角度输入
                inputResult2 = await inputer.Execute(methodStepArcN32.Options);
                // This check runs after Execute, so the user sees one more prompt before the error
                // ends the command without an arc.
                if (PCE_input20)
                {
                    inputer.WriteInfo("半径需要非零");
                    inputer.WriteInfo("*无效*");
                    return ArcStage.End;
                }
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult2 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult2.ValueX != null)
                {
                    break;
                }
                else if (inputResult2.Option != null && (inputResult2.Option.Trim(new char[] { ',' })).ToUpper() == "A")
                {
                    // Unlike the switches in InputThreePointAsync, this one also rewrites
                    // _methodName to the Name of the method set just above, so CreateArc and
                    // DrawAuxArc can pick the angle branch by _methodName and not only by
                    // tempname.
                    tempname = "pca";
                    curMethod = SetCurMethod(CreateMethods, 2);
                    _methodName = curMethod.Name;
                    return ArcStage.PcaAngle;
                }
                else if (inputResult2.Option != null && (inputResult2.Option).ToUpper() == "L")
                {
                    // Same switch for chord length, using index 3 instead of 2.
                    tempname = "pcl";
                    curMethod = SetCurMethod(CreateMethods, 3);
                    _methodName = curMethod.Name;
                    return ArcStage.PclLength;
                }
                else if (inputResult2.Option != null && inputer.ToString() == "Ctrl")
                {
                    isCtrl = true;
                    break;
                }
                else if (int.TryParse(inputResult2.Option, out number))
                {
                    if (inputResult2.Extent != null)
                    {
                        inputResult2.ValueX = (Vector2)inputResult2.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("需要点或选项关键字");
                }
            }

            // CreateArc takes its PCE branch here, because _methodName is PCE or tempname is pce,
            // and builds CreatePCE(startPoint, center, endPoint, false).
            endPoint = (Vector2)inputResult2.ValueX;
            CreateArc(out arcLastPoint);
            return ArcStage.End;
        }

        /// <summary>
        /// 起点,圆心,角度：输入起点和圆心
        /// </summary>
        private async Task<ArcStage> InputPcaStartAsync()
        {
            // Entry stage for PCA. It collects the start point and the centre in two loops and
            // then hands on to PcaAngle.
            InputResult inputResult0;
            while (true)
            {
                curMethod = SetCurMethod(CreateMethods, 2);
                var methodStepArcN30 = SetCurStep(curMethod, 0);
                curMethod = GetMethod("PCA");
                _methodName = curMethod.Name;
                inputer.InputSystem.DynamicInput.SetInputCoordinate();//设置当前的输入系统为坐标输入
                inputResult0 = await inputer.Execute(methodStepArcN30.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult0 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult0.ValueX != null)
                {
                    break;
                }
                else if (inputResult0.Option != null && (inputResult0.Option.Trim(new char[] { ',' })).ToUpper() == "C")
                {
                    // C jumps to the centre-first entry, as it does in the other entry stages.
                    return ArcStage.CpeStart;
                }
                else if (int.TryParse(inputResult0.Option, out number))
                {
                    if (inputResult0.Extent != null)
                    {
                        inputResult0.ValueX = (Vector2)inputResult0.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("需要点或选项关键字");
                }
            }

            startPoint = (Vector2)inputResult0.ValueX;
            InputResult inputResult1;
            while (true)
            {
                var methodStepArcN31 = SetCurStep(curMethod, 1);
                inputer.InputSystem.DynamicInput.SetInputLengthAngle();//设置当前的输入系统为极坐标输入
                inputResult1 = await inputer.Execute(methodStepArcN31.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult1 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult1.ValueX != null)
                {
                    break;
                }
                else if (int.TryParse(inputResult1.Option, out number))
                {
                    if (inputResult1.Extent != null)
                    {
                        inputResult1.ValueX = (Vector2)inputResult1.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    // Text that is not a whole number is rejected and the centre prompt repeats.
                    inputer.WriteInfo("二维点无效");
                }
            }

            center = (Vector2)inputResult1.ValueX;
            return ArcStage.PcaAngle;
        }

        /// <summary>
        /// 起点,圆心,角度：输入角度或端点
        /// </summary>
        private async Task<ArcStage> InputPcaAngleAsync()
        {
            // Loops until a point or a whole number is given, and each accepted answer ends the
            // command with one CreateArc call.
            while (true)
            {
                var methodStepArcN32 = SetCurStep(curMethod, 2);
                inputer.InputSystem.DynamicInput.SetInputAngle();//设置当前的输入系统为角度输入
                InputResult inputResult2 = await inputer.Execute(methodStepArcN32.Options);

                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult2 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                //直接处理输入，手动输入角度的时候
                if (inputResult2.ValueX is null)
                {
                    // Typed whole numbers are taken as the included angle. Decimal input fails
                    // TryParse and reprompts.
                    if (int.TryParse(inputResult2.Option, out number))
                    {
                        // For example, typing 90 sets temangle to 90 and temArg to A, and
                        // CreateArc's PCA branch then calls CreatePCA(startPoint, center, 90)
                        // instead of using a point. No Extent is required here, unlike typed
                        // numbers at most other prompts.
                        temangle = number;
                        temArg = "A";
                        CreateArc(out arcLastPoint);
                        return ArcStage.End;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                        continue;
                    }
                }
                // A point answer is the end point. CreateArc passes it to CreatePCA unless temArg
                // already holds A.
                endPoint = (Vector2)inputResult2.ValueX;
                CreateArc(out arcLastPoint);
                return ArcStage.End;
            }
        }

        /// <summary>
        /// 起点,圆心,长度：输入起点和圆心
        /// </summary>
        private async Task<ArcStage> InputPclStartAsync()
        {
            InputResult inputResult0;
            while (true)
            {
                curMethod = SetCurMethod(CreateMethods, 3);
                var methodStepArcN30 = SetCurStep(curMethod, 0);
                curMethod = GetMethod("PCL");
                _methodName = curMethod.Name;
                inputer.InputSystem.DynamicInput.SetInputCoordinate();//设置当前的输入系统为坐标输入
                inputResult0 = await inputer.Execute(methodStepArcN30.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult0 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult0.ValueX != null)
                {
                    break;
                }
                else if (inputResult0.Option != null && (inputResult0.Option.Trim(new char[] { ',' })).ToUpper() == "C")
                {
                    return ArcStage.CpeStart;
                }
                else if (int.TryParse(inputResult0.Option, out number))
                {
                    if (inputResult0.Extent != null)
                    {
                        inputResult0.ValueX = (Vector2)inputResult0.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("需要点或选项关键字");
                }
            }

            startPoint = (Vector2)inputResult0.ValueX;
            InputResult inputResult1;
            while (true)
            {
                var methodStepArcN31 = SetCurStep(curMethod, 1);
                inputer.InputSystem.DynamicInput.SetInputLengthAngle();//设置当前的输入系统为极坐标输入
                inputResult1 = await inputer.Execute(methodStepArcN31.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult1 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult1.ValueX != null)
                {
                    break;
                }
                else if (int.TryParse(inputResult1.Option, out number))
                {
                    if (inputResult1.Extent != null)
                    {
                        inputResult1.ValueX = (Vector2)inputResult1.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("二维点无效");
                }
            }

            center = (Vector2)inputResult1.ValueX;
            return ArcStage.PclLength;
        }

        /// <summary>
        /// 起点,圆心,长度：输入弦长或端点
        /// </summary>
        private async Task<ArcStage> InputPclLengthAsync()
        {
            // Collects the chord length either as a whole number or as a picked point that
            // CreateArc passes to CreatePCL.
            while (true)
            {
                var methodStepArcN32 = SetCurStep(curMethod, 2);
                inputer.InputSystem.DynamicInput.SetInputLength();//设置当前的输入系统为距离输入
                InputResult inputResult2 = await inputer.Execute(methodStepArcN32.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult2 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                //直接处理输入，手动输入弦长的时候
                if (inputResult2.ValueX is null)
                {
                    if (int.TryParse(inputResult2.Option, out number))
                    {
                        // For example, typing 6 sets temlength to 6 and temArg to L, so
                        // CreateArc's PCL branch calls CreatePCL(startPoint, center, 6).
                        temlength = number;
                        temArg = "L";
                        CreateArc(out arcLastPoint);
                        return ArcStage.End;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                        continue;
                    }
                }

                // A chord longer than 2·radius is impossible. For example, with a radius of 5 any
                // cursor farther than 10 from the start is ignored and the prompt repeats.
                if (Vector2.Distance(startPoint, (Vector2)inputResult2.ValueX) > Vector2.Distance(startPoint, center) * 2)
                {
                    // The rejected point gives no message; the same prompt is shown again.
                    continue;
                }

                endPoint = (Vector2)inputResult2.ValueX;
                CreateArc(out arcLastPoint);
                return ArcStage.End;
            }
        }

        /// <summary>
        /// 起点,端点,角度：输入起点和端点
        /// </summary>
        private async Task<ArcStage> InputPeaStartAsync()
        {
            // Entry stage for PEA. The second point is the arc's end point but is stored in
            // midPoint, which is where CreateArc's PEA branch and the PEA preview look for it.
            InputResult inputResult0;
            while (true)
            {
                curMethod = SetCurMethod(CreateMethods, 4);
                var methodStepArcN30 = SetCurStep(curMethod, 0);
                curMethod = GetMethod("PEA");
                _methodName = curMethod.Name;
                inputer.InputSystem.DynamicInput.SetInputCoordinate();//设置当前的输入系统为坐标输入
                inputResult0 = await inputer.Execute(methodStepArcN30.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult0 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult0.ValueX != null)
                {
                    break;
                }
                else if (inputResult0.Option != null && (inputResult0.Option.Trim(new char[] { ',' })).ToUpper() == "C")
                {
                    return ArcStage.CpeStart;
                }
                else if (int.TryParse(inputResult0.Option, out number))
                {
                    if (inputResult0.Extent != null)
                    {
                        inputResult0.ValueX = (Vector2)inputResult0.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("需要点或选项关键字");
                }
            }


            startPoint = (Vector2)inputResult0.ValueX;
            InputResult inputResult1;
            while (true)
            {
                var methodStepArcN31 = SetCurStep(curMethod, 1);
                // The end point is taken in coordinate mode, unlike the centre prompts of the PC
                // flows, which use length-angle mode.
                inputer.InputSystem.DynamicInput.SetInputCoordinate();//设置当前的输入系统为坐标输入
                inputResult1 = await inputer.Execute(methodStepArcN31.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult1 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult1.ValueX != null)
                {
                    break;
                }
                else if (int.TryParse(inputResult1.Option, out number))
                {
                    if (inputResult1.Extent != null)
                    {
                        inputResult1.ValueX = (Vector2)inputResult1.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("二维点无效");
                }
            }


            midPoint = (Vector2)inputResult1.ValueX;
            return ArcStage.PeaAngle;
        }

        /// <summary>
        /// 起点,端点,角度：输入角度或点
        /// </summary>
        private async Task<ArcStage> InputPeaAngleAsync()
        {
            // Reached from PeaStart with the end point in midPoint, or from the A option in PecEnd
            // with the end point in endPoint and tempname pea. A point ends the command at once,
            // while a whole number needs an Extent before it is used as the angle.
            InputResult inputResult2;
            while (true)
            {
                var methodStepArcN32_ = SetCurStep(curMethod, 2);
                inputer.InputSystem.DynamicInput.SetInputAngle();//设置当前的输入系统为角度输入
                inputResult2 = await inputer.Execute(methodStepArcN32_.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult2 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult2.ValueX != null)
                {
                    // A point answer goes to endPoint, and CreateArc's PEA branch calls
                    // CreatePEA(startPoint, midPoint, endPoint) unless temArg holds A.
                    endPoint = (Vector2)inputResult2.ValueX;
                    CreateArc(out arcLastPoint);
                    return ArcStage.End;
                }
                // After the E then A switch, any option text completes the arc. Note that ValueX
                // is null at this point.
                if (inputResult2.Option != null && tempname == "pea")
                {
                    temendpoint = (Vector2)inputResult2.ValueX;
                    CreateArc(out arcLastPoint);
                    return ArcStage.End;
                }
                if (!int.TryParse(inputResult2.Option, out number))
                {
                    inputer.WriteInfo("二维点无效");
                    // Non-numeric input here jumps to the chord-length stage rather than repeating
                    // the angle prompt.
                    return ArcStage.PclLength;
                }
                // A typed whole number counts only with an Extent; without one the message is
                // shown and the loop asks again.
                if (inputResult2.Extent != null)
                {
                    inputResult2.ValueX = (Vector2)inputResult2.Extent;
                    break;
                }
                inputer.WriteInfo("二维点无效");
            }

            //直接处理输入，手动输入角度的时候
            temangle = number;
            // For example, typing 120 with an Extent leaves number at 120, so CreateArc's PEA
            // branch calls CreatePEA(startPoint, midPoint, 120).
            temArg = "A";
            CreateArc(out arcLastPoint);
            return ArcStage.End;
        }

        /// <summary>
        /// 起点,端点,方向：输入起点和端点
        /// </summary>
        private async Task<ArcStage> InputPedStartAsync()
        {
            // Entry stage for PED: the start point, then the end point stored in midPoint, then
            // PedDirection. CreateArc's PED branch reads them as CreatePED(startPoint, midPoint,
            // endPoint), where endPoint is the direction point.
            InputResult inputResult0;
            while (true)
            {
                curMethod = SetCurMethod(CreateMethods, 5);
                var methodStepArcN30 = SetCurStep(curMethod, 0);
                curMethod = GetMethod("PED");
                _methodName = curMethod.Name;
                inputer.InputSystem.DynamicInput.SetInputCoordinate();//设置当前的输入系统为坐标输入
                inputResult0 = await inputer.Execute(methodStepArcN30.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult0 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }
                if (inputResult0.ValueX != null)
                {
                    break;
                }
                else if (inputResult0.Option != null && (inputResult0.Option).Trim(new char[] { ',' }).ToUpper() == "C")
                {
                    return ArcStage.CpeStart;
                }
                else if (int.TryParse(inputResult0.Option, out number))
                {
                    if (inputResult0.Extent != null)
                    {
                        inputResult0.ValueX = (Vector2)inputResult0.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("需要点或选项关键字");
                }
            }


            startPoint = (Vector2)inputResult0.ValueX;

            InputResult inputResult1;
            while (true)
            {
                var methodStepArcN31 = SetCurStep(curMethod, 1);
                inputer.InputSystem.DynamicInput.SetInputCoordinate();//设置当前的输入系统为坐标输入
                inputResult1 = await inputer.Execute(methodStepArcN31.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult1 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult1.ValueX != null)
                {
                    break;
                }
                else if (int.TryParse(inputResult1.Option, out number))
                {
                    if (inputResult1.Extent != null)
                    {
                        inputResult1.ValueX = (Vector2)inputResult1.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("二维点无效");
                }
            }

            midPoint = (Vector2)inputResult1.ValueX;
            return ArcStage.PedDirection;
        }

        /// <summary>
        /// 起点,端点,方向：输入相切方向
        /// </summary>
        private async Task<ArcStage> InputPedDirectionAsync()
        {
            // Collects the start direction as a point. It is reached from PedStart, or from the D
            // option in PecEnd with endPoint holding the end point and tempname set to ped.
            InputResult inputResult2;
            while (true)
            {
                var methodStepArcN32 = SetCurStep(curMethod, 2);
                inputer.InputSystem.DynamicInput.SetInputAngle();//设置当前的输入系统为角度输入
                inputResult2 = await inputer.Execute(methodStepArcN32.Options);

                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult2 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult2.ValueX != null)
                {
                    break;
                }
                else if (inputResult2.Option != null && tempname == "ped")
                {
                    temendpoint = (Vector2)inputResult2.ValueX;
                    CreateArc(out arcLastPoint);
                    return ArcStage.End;
                }
                else if (int.TryParse(inputResult2.Option, out number))
                {
                    // A whole number with an Extent is taken as the direction point, the same
                    // fallback the point prompts use.
                    if (inputResult2.Extent != null)
                    {
                        inputResult2.ValueX = (Vector2)inputResult2.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("二维点无效");
                }
            }

            // endPoint now holds the direction point that the PED branch of CreateArc passes as
            // its third argument.
            endPoint = (Vector2)inputResult2.ValueX;
            CreateArc(out arcLastPoint);
            return ArcStage.End;
        }

        /// <summary>
        /// 起点,端点,半径：输入起点和端点
        /// </summary>
        private async Task<ArcStage> InputPerStartAsync()
        {
            // Entry stage for PER. It collects the start point and the end point, then hands on to
            // PerRadius.
            InputResult inputResult0;
            while (true)
            {
                curMethod = SetCurMethod(CreateMethods, 6);
                var methodStepArcN30 = SetCurStep(curMethod, 0);
                curMethod = GetMethod("PER");
                _methodName = curMethod.Name;
                inputer.InputSystem.DynamicInput.SetInputCoordinate();//设置当前的输入系统为坐标输入
                inputResult0 = await inputer.Execute(methodStepArcN30.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult0 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult0.ValueX != null)
                {
                    break;
                }
                else if (inputResult0.Option != null && (inputResult0.Option.Trim(new char[] { ',' })).ToUpper() == "C")
                {
                    return ArcStage.CpeStart;
                }
                else if (int.TryParse(inputResult0.Option, out number))
                {
                    if (inputResult0.Extent != null)
                    {
                        inputResult0.ValueX = (Vector2)inputResult0.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("需要点或选项关键字");
                }
            }

            // The first two points are also kept in the PER_ fields, apart from startPoint and
            // endPoint.
            PER_result0 = startPoint = (Vector2)inputResult0.ValueX;

            InputResult inputResult1;
            while (true)
            {
                var methodStepArcN31 = SetCurStep(curMethod, 1);
                inputer.InputSystem.DynamicInput.SetInputCoordinate();//设置当前的输入系统为坐标输入
                inputResult1 = await inputer.Execute(methodStepArcN31.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult1 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult1.ValueX != null)
                {
                    break;
                }
                else if (int.TryParse(inputResult1.Option, out number))
                {
                    if (inputResult1.Extent != null)
                    {
                        inputResult1.ValueX = (Vector2)inputResult1.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("二维点无效");
                }
            }

            PER_result1 = (Vector2)inputResult1.ValueX;

            // The end point goes to endPoint here, unlike PEA and PED, which keep it in midPoint;
            // in PER, midPoint carries the radius point instead.
            endPoint = (Vector2)inputResult1.ValueX;
            return ArcStage.PerRadius;
        }

        /// <summary>
        /// 起点,端点,半径：输入半径或点
        /// </summary>
        private async Task<ArcStage> InputPerRadiusAsync()
        {
            // Collects the radius, either as a point that CreateArc passes as the third argument
            // of CreatePER or as a whole number given with an Extent.
            InputResult inputResult2_;
            while (true)
            {
                var methodStepArcN32_ = SetCurStep(curMethod, 2);
                inputer.InputSystem.DynamicInput.SetInputLength();//设置当前的输入系统为距离输入
                inputResult2_ = await inputer.Execute(methodStepArcN32_.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult2_ is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                // A point answer leaves the loop and becomes the radius point below.
                if (inputResult2_.ValueX != null)
                {
                    break;
                }

                //直接处理输入，手动输入半径的时候
                if (int.TryParse(inputResult2_.Option, out number))
                {
                    if (inputResult2_.Extent != null)
                    {
                        inputResult2_.ValueX = (Vector2)inputResult2_.Extent;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                        continue;
                    }
                    // The typed whole number is taken as the radius. A point with an Extent is
                    // still required before the number is accepted.
                    temRadius = number;
                    temArg = "R";//保存当前传递的参数类型是半径
                    // For example, typing 8 gives CreatePER(startPoint, endPoint, 8) in
                    // CreateArc's PER branch.
                    CreateArc(out arcLastPoint);
                    return ArcStage.End;
                }
                // Text that is not a whole number is rejected and the radius prompt repeats.
                inputer.WriteInfo("二维点无效");
            }

            // midPoint takes the radius point, so CreateArc's PER branch calls
            // CreatePER(startPoint, endPoint, midPoint) when temArg is not R.
            PER_result2 = midPoint = (Vector2)inputResult2_.ValueX;
            CreateArc(out arcLastPoint);
            return ArcStage.End;
        }

        /// <summary>
        /// 圆心,起点,端点：输入圆心和起点
        /// </summary>
        private async Task<ArcStage> InputCpeStartAsync()
        {
            // Entry stage for the centre-first method. The other entry stages jump here on C. It
            // stores center and then startPoint and hands on to CpeEnd.
            InputResult inputResult0;
            while (true)
            {
                curMethod = SetCurMethod(CreateMethods, 7);
                var methodStepArcN30 = SetCurStep(curMethod, 0);
                curMethod = GetMethod("CPE");
                _methodName = curMethod.Name;
                inputer.InputSystem.DynamicInput.SetInputCoordinate();//设置当前的输入系统为坐标输入
                inputResult0 = await inputer.Execute(methodStepArcN30.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult0 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult0.ValueX != null)
                {
                    break;
                }
                else if (int.TryParse(inputResult0.Option, out number))
                {
                    if (inputResult0.Extent != null)
                    {
                        inputResult0.ValueX = (Vector2)inputResult0.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    // Option text is not accepted at the centre prompt; only a point, or a whole
                    // number with an Extent, moves on.
                    inputer.WriteInfo("点无效");
                }
            }

            center = (Vector2)inputResult0.ValueX;//输出的圆心

            InputResult inputResult1;
            while (true)
            {
                // curMethod and _methodName are reset to CPE on each retry of this prompt as well,
                // and the step prompt is taken before the reset.
                var methodStepArcN31 = SetCurStep(curMethod, 1);
                curMethod = GetMethod("CPE");
                _methodName = curMethod.Name;
                inputer.InputSystem.DynamicInput.SetInputLengthAngle();//设置当前的输入系统为极坐标输入
                inputResult1 = await inputer.Execute(methodStepArcN31.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult1 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult1.ValueX != null)
                {
                    break;
                }
                else if (int.TryParse(inputResult1.Option, out number))
                {
                    if (inputResult1.Extent != null)
                    {
                        inputResult1.ValueX = (Vector2)inputResult1.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("二维点无效");
                }
            }

            // Once startPoint is set, the CPE preview in DrawTemp runs from center and startPoint
            // with the cursor as the end.
            startPoint = (Vector2)inputResult1.ValueX;
            return ArcStage.CpeEnd;
        }

        /// <summary>
        /// 圆心,起点,端点：输入端点
        /// </summary>
        private async Task<ArcStage> InputCpeEndAsync()
        {
            // Collects the end point for CPE, or switches to angle or chord length. It is also
            // reached from the CPA flow when text that is not a number is typed at the angle
            // prompt, and in that case _methodName is still CPA.
            InputResult inputResult2;
            while (true)
            {
                var methodStepArcN32 = SetCurStep(curMethod, 2);
                inputer.InputSystem.DynamicInput.SetInputAngle();//设置当前的输入系统为角度输入
                inputResult2 = await inputer.Execute(methodStepArcN32.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult2 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                // This block runs only when no point was given. A and L return early; a whole
                // number with an Extent fills ValueX and falls through to the break; anything else
                // repeats the prompt.
                if (inputResult2.ValueX is null)
                {
                    if (inputResult2.Option != null && (inputResult2.Option.Trim(new char[] { ',' })).ToUpper() == "A")
                    {
                        tempname = "pca";
                        curMethod = SetCurMethod(CreateMethods, 2);
                        _methodName = curMethod.Name;
                        return ArcStage.PcaAngle;
                    }
                    if (inputResult2.Option != null && (inputResult2.Option.Trim(new char[] { ',' })).ToUpper() == "L")
                    {
                        tempname = "pcl";
                        curMethod = SetCurMethod(CreateMethods, 3);
                        _methodName = curMethod.Name;
                        return ArcStage.PclLength;
                    }
                    if (int.TryParse(inputResult2.Option, out number))
                    {
                        if (inputResult2.Extent != null)
                        {
                            inputResult2.ValueX = (Vector2)inputResult2.Extent;
                        }
                        else
                        {
                            inputer.WriteInfo("二维点无效");
                            continue;
                        }
                    }
                    else
                    {
                        inputer.WriteInfo("需要二维角点或选项关键字");
                        continue;
                    }
                }
                break;
            }

            // CreateArc branches on _methodName. CPE reaches the PCE branch and
            // CreatePCE(startPoint, center, endPoint, false), while CPA reaches the PCA branch and
            // CreatePCA(startPoint, center, endPoint) unless temArg holds A.
            endPoint = (Vector2)inputResult2.ValueX;
            CreateArc(out arcLastPoint);
            return ArcStage.End;
        }

        /// <summary>
        /// 圆心,起点,角度
        /// </summary>
        private async Task<ArcStage> InputCpaStartAsync()
        {
            // Runs all three CPA prompts in one stage: the centre, the start point, then the angle
            // or an end point.
            InputResult inputResult0;
            while (true)
            {
                curMethod = SetCurMethod(CreateMethods, 8);
                var methodStepArcN30 = SetCurStep(curMethod, 0);
                curMethod = GetMethod("CPA");
                _methodName = curMethod.Name;
                inputer.InputSystem.DynamicInput.SetInputCoordinate();//设置当前的输入系统为坐标输入
                inputResult0 = await inputer.Execute(methodStepArcN30.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult0 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult0.ValueX != null)
                {
                    break;
                }
                else if (int.TryParse(inputResult0.Option, out number))
                {
                    if (inputResult0.Extent != null)
                    {
                        inputResult0.ValueX = (Vector2)inputResult0.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("点无效");
                }
            }

            center = (Vector2)inputResult0.ValueX;//输出的圆心

            InputResult inputResult1;
            while (true)
            {
                var methodStepArcN31 = SetCurStep(curMethod, 1);
                curMethod = GetMethod("CPA");
                _methodName = curMethod.Name;
                // The start point is taken in coordinate mode here, unlike CPE, which uses
                // length-angle mode for it.
                inputer.InputSystem.DynamicInput.SetInputCoordinate();//设置当前的输入系统为坐标输入
                inputResult1 = await inputer.Execute(methodStepArcN31.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult1 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult1.ValueX != null)
                {
                    break;
                }
                else if (int.TryParse(inputResult1.Option, out number))
                {
                    if (inputResult1.Extent != null)
                    {
                        inputResult1.ValueX = (Vector2)inputResult1.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("二维点无效");
                }
            }

            startPoint = (Vector2)inputResult1.ValueX;

            InputResult inputResult2;
            while (true)
            {
                var methodStepArcN32 = SetCurStep(curMethod, 2);
                inputer.InputSystem.DynamicInput.SetInputAngle();//设置当前的输入系统为角度输入
                inputResult2 = await inputer.Execute(methodStepArcN32.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult2 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                // A point answer ends the command, with that point as endPoint.
                if (inputResult2.ValueX != null)
                {
                    endPoint = (Vector2)inputResult2.ValueX;
                    CreateArc(out arcLastPoint);
                    return ArcStage.End;
                }
                if (!int.TryParse(inputResult2.Option, out number))
                {
                    inputer.WriteInfo("需要二维角点或选项关键字");
                    // Non-numeric input moves the flow into the CPE end stage, so the A and L
                    // options are offered there.
                    return ArcStage.CpeEnd;
                }
                if (inputResult2.Extent != null)
                {
                    inputResult2.ValueX = (Vector2)inputResult2.Extent;
                    break;
                }
                inputer.WriteInfo("二维点无效");
            }

            // For example, typing 45 with an Extent gives CreatePCA(startPoint, center, 45)
            // through the PCA branch of CreateArc, which also serves CPA.
            temangle = number;
            temArg = "A";
            CreateArc(out arcLastPoint);
            return ArcStage.End;
        }

        /// <summary>
        /// 圆心,起点,长度
        /// </summary>
        private async Task<ArcStage> InputCplStartAsync()
        {
            // Runs all three CPL prompts in one stage: the centre, the start point, then the chord
            // length.
            while (true)
            {
                curMethod = SetCurMethod(CreateMethods, 9);
                var methodStepArcN30 = SetCurStep(curMethod, 0);
                curMethod = GetMethod("CPL");
                _methodName = curMethod.Name;
                inputer.InputSystem.DynamicInput.SetInputCoordinate();//设置当前的输入系统为坐标输入
                // This result is kept in a field rather than a local, unlike the other stages.
                cpl_result0 = await inputer.Execute(methodStepArcN30.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (cpl_result0 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (cpl_result0.ValueX != null)
                {
                    break;
                }
                else if (int.TryParse(cpl_result0.Option, out number))
                {
                    if (cpl_result0.Extent != null)
                    {
                        cpl_result0.ValueX = (Vector2)cpl_result0.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("点无效");
                }
            }

            center = (Vector2)cpl_result0.ValueX;//输出的圆心

            InputResult inputResult1;
            while (true)
            {
                var methodStepArcN31 = SetCurStep(curMethod, 1);
                inputer.InputSystem.DynamicInput.SetInputCoordinate();//设置当前的输入系统为坐标输入
                inputResult1 = await inputer.Execute(methodStepArcN31.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult1 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult1.ValueX != null)
                {
                    break;
                }
                else if (int.TryParse(inputResult1.Option, out number))
                {
                    if (inputResult1.Extent != null)
                    {
                        inputResult1.ValueX = (Vector2)inputResult1.Extent;
                        break;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                    }
                }
                else
                {
                    inputer.WriteInfo("二维点无效");
                }
            }

            startPoint = (Vector2)inputResult1.ValueX;

            InputResult inputResult2;
            while (true)
            {
                var methodStepArcN32 = SetCurStep(curMethod, 2);
                inputer.InputSystem.DynamicInput.SetInputLength();//设置当前的输入系统为距离输入
                inputResult2 = await inputer.Execute(methodStepArcN32.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult2 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                if (inputResult2.ValueX != null)
                {
                    break;
                }

                //直接处理输入，手动输入弦长的时候
                if (int.TryParse(inputResult2.Option, out number))
                {
                    if (inputResult2.Extent != null)
                    {
                        inputResult2.ValueX = (Vector2)inputResult2.Extent;
                    }
                    else
                    {
                        inputer.WriteInfo("二维点无效");
                        continue;
                    }
                    // For example, typing 6 with an Extent sets temlength to 6, and CreateArc's
                    // PCL branch, which also serves CPL, calls CreatePCL(startPoint, center, 6).
                    temlength = number;
                    temArg = "L";
                    CreateArc(out arcLastPoint);
                    return ArcStage.End;
                }
                // Text that is not a whole number is rejected and the length prompt repeats.
                inputer.WriteInfo("二维点无效");
            }

            // Here the same over-long chord test sends the flow to the PclLength stage, so the
            // user is asked for the length again.
            if (Vector2.Distance(startPoint, (Vector2)inputResult2.ValueX) > Vector2.Distance(startPoint, center) * 2)
            {
                // PclLength asks again with startPoint and center kept and curMethod still set to
                // the CPL entry.
                return ArcStage.PclLength;
            }
            endPoint = (Vector2)inputResult2.ValueX;
            CreateArc(out arcLastPoint);
            return ArcStage.End;
        }

        /// <summary>
        /// 连续绘制圆弧
        /// </summary>
        private async Task<ArcStage> InputContinueAsync()
        {
            // Builds one arc that continues tangentially from an earlier element; the user is
            // asked only for the end point.
            InputResult inputResult7;
            while (true)
            {
                // Index 11 is the one-step CONTINUE entry, so step 0 is the only prompt available.
                curMethod = SetCurMethod(CreateMethods, 11);
                var methodStepArc = SetCurStep(curMethod, 0);
                curMethod = GetMethod("CONTINUE");
                _methodName = curMethod.Name;
                // An empty element set ends the command at once, because there is nothing to
                // continue from.
                if (vportRt.ActiveElementSet.Elements.Count() == 0)
                {
                    commandCtrl.WriteInfo("没有直线或圆弧可连续。");
                    return ArcStage.End;
                }

                // direction is reset before each search, so a value from an earlier pass cannot
                // carry into this one.
                direction = new Vector2();
                // Walks backwards from the newest element until one yields a continuation start
                // point. If none does, startPoint ends up null.
                for (int i = vportRt.ActiveElementSet.Elements.Count() - 1; i >= 0; i--)
                {
                    lastEle = vportRt.ActiveElementSet.Elements[i];
                    // For arcs the result depends on the static arcLastPoint, so an arc matches
                    // only if one of its ends equals the last point a CreateArc produced; lines
                    // and polylines match from their own end points.
                    direction = GetLastEleDirection(lastEle, out startPoint);
                    if (startPoint != null)
                    {
                        break;
                    }
                }
                inputer.InputSystem.DynamicInput.SetInputLengthAngle();//设置当前的输入系统为极坐标输入
                inputResult7 = await inputer.Execute(methodStepArc.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return ArcStage.Abort;
                }
                if (inputResult7 is null)
                {
                    Cancel();
                    return ArcStage.End;
                }

                // A point leaves the loop. Empty or single-space text reports an invalid point and
                // asks again; any other text, for example typing X, ends the command without an
                // arc.
                if (inputResult7.ValueX != null)
                {
                    break;
                }
                else if (inputResult7.Option == "" || inputResult7.Option == " ")
                {
                    commandCtrl.WriteInfo("二维点无效。");
                }
                else
                {
                    return ArcStage.End;
                }
            }

            // The continued arc takes its tangent from the previous element by using a third point
            // ten direction units ahead of startPoint.
            endPoint = (Vector2)inputResult7.ValueX;
            // CreateArc's CONTINUE branch builds the arc from startPoint, endPoint and the tangent
            // point, and writes the new end to arcLastPoint for the next continuation.
            CreateArc(out arcLastPoint);
            return ArcStage.End;
        }

        /// <summary>
        /// 通过三个点求圆弧
        /// </summary>
        /// <param name="sp">起点</param>
        /// <param name="mp">第二个点</param>
        /// <param name="ep">端点</param>
        /// <param name="rf">起止角度是否互换</param>
        /// <returns></returns>
        public static Arc2d GetARC(Vector2 sp, Vector2 mp, Vector2 ep, out bool rf)
        {
            // Builds an arc through three points and returns the angles in radians. Each angle is
            // first measured in degrees from the +X ray through the centre, then mirrored (360 -
            // a) when the point lies below that ray. If the sweep test fails, the start and end
            // angles are swapped and rf is set so the caller can flip the sign of the radius.
            rf = false;
            Arc2d arc2D = new Arc2d();
            // GetCenter gives the centre of the circle through all three points; the radius is
            // then measured from sp only.
            arc2D.Center = Arc2d.GetCenter(sp, mp, ep);
            arc2D.Radius = Vector2.Distance(sp, arc2D.Center);
            // Both angles are measured between the ray from the centre toward +X and the ray from
            // the centre toward the point.
            arc2D.StartAngle = Line2d.AngleTo(new Vector2(arc2D.Center.X, arc2D.Center.Y), new Vector2(arc2D.Center.X + arc2D.Radius, arc2D.Center.Y), new Vector2(arc2D.Center.X, arc2D.Center.Y), new Vector2(sp.X, sp.Y));
            arc2D.EndAngle = Line2d.AngleTo(new Vector2(arc2D.Center.X, arc2D.Center.Y), new Vector2(arc2D.Center.X + arc2D.Radius, arc2D.Center.Y), new Vector2(arc2D.Center.X, arc2D.Center.Y), new Vector2(ep.X, ep.Y));

            // AngleTo on its own gives an unsigned angle between 0 and 180 degrees. This side test
            // maps points below the X-axis ray onto 180 to 360, so a point at -90 degrees becomes
            // 270.
            if (Line2d.PointLocation(arc2D.Center, sp, new Vector2(arc2D.Center.X + arc2D.Radius, arc2D.Center.Y)) < 0)
            {
                arc2D.StartAngle = 360 - arc2D.StartAngle;
            }
            if (Line2d.PointLocation(arc2D.Center, ep, new Vector2(arc2D.Center.X + arc2D.Radius, arc2D.Center.Y)) < 0)
            {
                arc2D.EndAngle = 360 - arc2D.EndAngle;
            }

            // The three side tests below use PointLocation with the centre as the line origin, and
            // only their signs and equality are compared.
            var lineSide = Line2d.PointLocation(arc2D.Center, sp, mp);//起点和终点是否在过点x轴的直线同侧
            var prod = Line2d.PointLocation(arc2D.Center, ep, mp);//圆弧起点和终点是否在圆弧异侧
            var prod1 = Line2d.PointLocation(arc2D.Center, ep, sp);
            // isTrue means the counter-clockwise sweep from sp to ep already passes through mp.
            // Only in that case are the angles kept in input order.
            bool isTrue = false;
            ///圆弧的起点和终点是否在ｘ轴的异侧或第二个点和第三个点不在过圆心的直线异侧，则圆弧不能逆时正确针绘制
            if ((lineSide == prod && prod1 < 0) || (prod > 0 && lineSide < 0))
            {
                isTrue = true;
            }
            if (isTrue)
            {
                // Angles were in degrees until now and are converted to radians for the returned
                // Arc2d.
                arc2D.StartAngle = arc2D.StartAngle * Math.PI / 180f;
                arc2D.EndAngle = arc2D.EndAngle * Math.PI / 180f;
            }
            else
            {
                // sa keeps the start angle in degrees so it can become the end angle after the
                // swap, and rf tells the caller the returned angles are in swapped order.
                var sa = arc2D.StartAngle;
                rf = true;//半径符号反转
                arc2D.StartAngle = arc2D.EndAngle * Math.PI / 180f;
                arc2D.EndAngle = sa * Math.PI / 180f;
            }

            return arc2D;
        }

        public static Arc2d CreateArc3P(Vector2 sp, Vector2 mp, Vector2 ep, out bool reverse)
        {
            // Same construction as GetARC, but the sweep test compares angles instead of line
            // sides. If sp→mp plus mp→ep equals the counter-clockwise span from start to end
            // (within 0.0001 degrees), mp lies on that span. Otherwise the angles are swapped and
            // reverse is set.
            reverse = false;
            Arc2d arc2D = new Arc2d();
            arc2D.Center = Arc2d.GetCenter(sp, mp, ep);
            arc2D.Radius = Vector2.Distance(sp, arc2D.Center);
            arc2D.StartAngle = Line2d.AngleTo(new Vector2(arc2D.Center.X, arc2D.Center.Y), new Vector2(arc2D.Center.X + arc2D.Radius, arc2D.Center.Y), new Vector2(arc2D.Center.X, arc2D.Center.Y), new Vector2(sp.X, sp.Y));
            arc2D.EndAngle = Line2d.AngleTo(new Vector2(arc2D.Center.X, arc2D.Center.Y), new Vector2(arc2D.Center.X + arc2D.Radius, arc2D.Center.Y), new Vector2(arc2D.Center.X, arc2D.Center.Y), new Vector2(ep.X, ep.Y));
            // angleSP and angleEP are unsigned angles between two rays from the centre, so they
            // are not mirrored like the start and end angles below.
            double angleSP = Line2d.AngleTo(new Vector2(arc2D.Center.X, arc2D.Center.Y), new Vector2(sp.X, sp.Y), new Vector2(arc2D.Center.X, arc2D.Center.Y), new Vector2(mp.X, mp.Y));
            double angleEP = Line2d.AngleTo(new Vector2(arc2D.Center.X, arc2D.Center.Y), new Vector2(ep.X, ep.Y), new Vector2(arc2D.Center.X, arc2D.Center.Y), new Vector2(mp.X, mp.Y));
            if (Line2d.PointLocation(arc2D.Center, sp, new Vector2(arc2D.Center.X + arc2D.Radius, arc2D.Center.Y)) < 0)
            {
                arc2D.StartAngle = 360 - arc2D.StartAngle;
            }
            if (Line2d.PointLocation(arc2D.Center, ep, new Vector2(arc2D.Center.X + arc2D.Radius, arc2D.Center.Y)) < 0)
            {
                arc2D.EndAngle = 360 - arc2D.EndAngle;
            }

            // Worked example: start at 10°, end at 100°, mp at 50°. Then 40 + 50 = 90 and the span
            // is 100 - 10 = 90, so the angles stay in order. If mp were at 200°, the sum would be
            // 190 + 100 = 290, which is not 90, so the angles are swapped.
            double TotalAngle = angleSP + angleEP;//总角度
            double Angle = arc2D.EndAngle - arc2D.StartAngle;
            // A negative span means the counter-clockwise sweep crosses 0°. For example, end 30°
            // minus start 300° gives -270, which becomes 90.
            if (Angle < 0)
                Angle = 360 + Angle;
            // The tolerance of 0.0001 degrees absorbs rounding in the angle sum before the two
            // values are compared.
            if (MathEx.IsEqual(Angle, TotalAngle, 0.0001))
            {
                arc2D.StartAngle = arc2D.StartAngle * Math.PI / 180f;
                arc2D.EndAngle = arc2D.EndAngle * Math.PI / 180f;
            }
            else
            {
                var sa = arc2D.StartAngle;
                reverse = true;
                arc2D.StartAngle = arc2D.EndAngle * Math.PI / 180f;
                arc2D.EndAngle = sa * Math.PI / 180f;
            }

            return arc2D;
        }

        /// <summary>
        /// Rotates startPoint about center by half of the counter-clockwise sweep. For example,
        /// start π/2 and end 0 gives a sweep of -90, which becomes 270, so the point is rotated by
        /// 135. The angle is passed to Matrix3.Rotate in degrees.
        /// </summary>
        public static Vector2 Getmidpoint(double StartAngle, double EndAngle, Vector2 center, Vector2 startPoint)
        {
            double ss = StartAngle * 180f / Math.PI;
            double xz = EndAngle * 180f / Math.PI - ss;
            // A zero sweep stays 0, so equal start and end angles give a rotation of 0 and return
            // a copy of startPoint.
            if (xz < 0)
                xz = xz + 360;
            Vector2 midPoint = Matrix3.Rotate(xz / 2, center).MultiplyPoint(startPoint);
            // A new Vector2 is built from the coordinates of the rotated point.
            return new Vector2(midPoint.X, midPoint.Y);
        }

        /// <summary>
        /// 通过两条线的位置关系判断是逆时针还是顺时针
        /// </summary>
        /// <param name="line1start"></param>
        /// <param name="line1End"></param>
        /// <param name="line2start"></param>
        /// <param name="line2End"></param>
        /// <returns></returns>
        public bool IsPlugAng(Vector2 line1start, Vector2 line1End, Vector2 line2start, Vector2 line2End)
        {
            // The eight coordinates are copied into locals. The vertical and horizontal tests
            // below compare them exactly, so a line that is almost vertical falls through to the
            // cross-product test.
            double l1SX = line1start.X;
            double l1SY = line1start.Y;
            double l1EX = line1End.X;
            double l1EY = line1End.Y;
            double l2SX = line2start.X;
            double l2SY = line2start.Y;
            double l2EX = line2End.X;
            double l2EY = line2End.Y;

            // A vertical first line decides from X alone: with the first line on x = 0, a second
            // line ending at x = -2 gives true and one ending at x = 3 gives false.
            if (l1SX == l1EX)//垂直X轴的直线
            {
                if (l2EX < l1SX)//同侧，顺时针
                {
                    return true;
                }
                return false;
            }
            // A horizontal first line decides from Y alone: with the first line on y = 1, a second
            // line ending at y = 4 gives true and one ending at y = 0 gives false.
            if (l1SY == l1EY)//垂直Y轴的直线
            {
                if (l2EY > l1SY)//同侧，顺时针
                {
                    return true;
                }
                return false;
            }
            // Only the sign of the cross product below is used, so the lengths of the two lines do
            // not affect the result.
            double l1AX = l1EX - l1SX;
            double l1AY = l1EY - l1SY;
            double l2AX = l2EX - l2SX;
            double l2AY = l2EY - l2SY;

            // The cross product is positive when line 2 turns counter-clockwise from line 1. For
            // example, (1,1) then (-1,1) gives 1·1 - (-1)·1 = 2, which is greater than 0.
            if ((l1AX * l2AY - l2AX * l1AY) > 0)
            {
                //同侧，顺时针
                return true;
            }
            return false;
        }

        #region 操作夹点

        /// <summary>
        /// Returns four grips named Center, Start, End and Mid. The names must match the strings
        /// SetDragGrip and DrawDragGrip check for.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            LcArc curve2D = element as LcArc;

            List<ControlGrip> points = new List<ControlGrip>();

            ControlGrip pGrip = new ControlGrip() { Element = curve2D, Name = "Center", Position = curve2D.Center };
            ControlGrip startP = new ControlGrip() { Element = curve2D, Name = "Start", Position = curve2D.Startp };
            ControlGrip endP = new ControlGrip() { Element = curve2D, Name = "End", Position = curve2D.Endp };
            ControlGrip midP = new ControlGrip() { Element = curve2D, Name = "Mid", Position = curve2D.Midp };
            points.Add(pGrip);
            points.Add(startP);
            points.Add(endP);
            points.Add(midP);
            // An arc inside a group is marked selected and dirty, so the group member is redrawn
            // highlighted.
            if (element.Parent is LcGroup)
            {
                //若选集合中包含组对象则高亮显示出来
                LcArc lcArc = (LcArc)element;
                (lcArc.IsSelected, lcArc.IsSelectChange) = (true, true);
                lcArc.DirtyType = DirtyType.UpdateRenderData;
            }
            return points.ToArray();
        }

        /// <summary>
        /// Drag state shared by SetDragGrip and DrawDragGrip. _arc is set on every SetDragGrip
        /// call, while the grip name, the cursor position and the grip's original position are
        /// updated only on calls with isEnd false.
        /// </summary>
        LcArc _arc;
        string _gripName;
        Vector2 _position;
        Vector2 _gripPosition;

        /// <summary>
        /// This is called twice per drag. With isEnd false it only records the grip name and
        /// positions for DrawDragGrip. With isEnd true it applies the stored grip name to the arc.
        /// Because of this, the first call must come before the second.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var arc = element as LcArc;
            this._arc = arc;
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
                _gripPosition = grip.Position;
            }
            else
            {
                // On the final call the new position comes from the argument, not from the stored
                // _position, and the grip name comes from the earlier call; for example, a drag of
                // the Mid grip to (4,2) calls SetProps with PN_Mid and (4,2). An unrecognised name
                // leaves the arc unchanged.
                Vector2 pos = position;

                if (_gripName == "Start")
                {
                    arc.SetProps((LcArc.PN_Start, pos));
                }
                if (_gripName == "End")
                {
                    arc.SetProps((LcArc.PN_End, pos));
                }
                if (_gripName == "Mid")
                {
                    arc.SetProps((LcArc.PN_Mid, pos));
                }
                if (_gripName == "Center")
                {
                    arc.SetProps((LcArc.PN_Center, pos));
                }
            }
        }
        bool isCtrl;
        protected override void OnViewportKeyDown(KeyEventRuntime e)
        {
            // Key code 17 is Ctrl. While it is held, isCtrl makes the preview and CreateArc flip
            // the arc's direction.
            if (e.KeyCode == 17)
            {
                isCtrl = true;
            }
        }
        /// <summary>
        /// Clearing the flag on key-up returns later previews and created arcs to the direction the
        /// builder gives them.
        /// </summary>
        protected override void OnViewportKeyUp(KeyEventRuntime e)
        {
            if (e.KeyCode == 17)
            {
                isCtrl = false;
            }
        }
        /// <summary>
        /// Preview while a grip is dragged. The chosen grip's point is replaced by the cursor
        /// position and the arc is rebuilt through start, mid and end. The line drawn from the grip
        /// to the cursor goes first so that it is always shown.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (_arc == null) return;
            // Starts from the stored arc's three points, and only the point of the dragged grip is
            // replaced. Dragging End to (5,5), for example, previews the arc through Startp, Midp
            // and (5,5).
            Vector2 sp = _arc.Startp;
            Vector2 mp = _arc.Midp;
            Vector2 ep = _arc.Endp;
            // The inverse of the current UCS matrix is passed to both draw calls; with no UCS, a
            // default Matrix3 is used.
            Matrix3 cs = vportRt.CurrUcs?.InverseMatrix ?? new Matrix3();
            canvas.DrawLine(Constants.AuxOrangePaint, _gripPosition, _position, cs);
            if (_gripName == "Start")
            {
                sp = _position;
            }
            if (_gripName == "End")
            {
                ep = _position;
            }
            if (_gripName == "Mid")
            {
                mp = _position;
            }
            // Dragging the centre moves the whole arc: every defining point is shifted by the same
            // offset, so the radius and sweep stay the same.
            if (_gripName == "Center")
            {
                sp = _arc.Startp + (_position - _arc.Center);
                ep = _arc.Endp + (_position - _arc.Center);
                mp = _arc.Midp + (_position - _arc.Center);
            }

            var pen = GetDrawPen(_arc, true);
            // The preview is rebuilt from three points, so the stored centre is not reused even
            // when only an end point moves.
            Arc2d arc2D = Arc2d.CreateARC(sp, mp, ep);
            canvas.DrawCurve(pen, arc2D, cs);
        }

        #endregion 操作夹点

        #region 绘制线

        /// <summary>
        /// 圆心、起点、端点，插入点，起点、端点、角度，起点、端点、方向，起点、端点、半径，圆心、起点、端点，圆心、起点、角度，圆心、起点、长度
        /// </summary>
        /// <param name="canvas"></param>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            // mp is the live cursor point from the inputer. It is null before any input, and every
            // helper below receives it unchanged.
            mp = inputer?.InputP;
            //arc1的辅助线
            if (_methodName == "CreateARC"
                && tempname != "pce"
                && tempname != "pca"
                && tempname != "pcl"
                && tempname != "pec"
                && tempname != "pea"
                && tempname != "per"
                && tempname != "ped")
            {
                // midPoint is still unset, so the guide runs from the start to the cursor. Once
                // the second point exists, the guide moves to the mid point.
                if (startPoint != null && midPoint == null)
                {
                    DrawAuxLine(canvas, startPoint, mp);
                    // The 40 units are divided by the viewport scale so that the guide keeps a
                    // constant length on screen.
                    DrawingGauxiliaryLine(canvas, (40d / vportRt.Viewport.Scale), startPoint, mp);
                    DrawingGauxiliaryAngle(canvas, startPoint, mp);
                }
                if (startPoint != null && midPoint != null)
                {
                    DrawAuxLine(canvas, midPoint, mp);
                    DrawingGauxiliaryLine(canvas, (40d / vportRt.Viewport.Scale), midPoint, mp);
                    DrawingGauxiliaryAngle(canvas, midPoint, mp);
                }
            }

            //arc2的辅助线
            if (_methodName == "PCE" || tempname == "pce")
            {
                // Before the centre is set, the PCE guide matches the three-point one. With
                // tempname pce this block also serves the three-point C switch, whose own block is
                // skipped because of its tempname tests.
                if (startPoint != null && center == null)
                {
                    DrawAuxLine(canvas, startPoint, mp);
                    DrawingGauxiliaryLine(canvas, (40d / vportRt.Viewport.Scale), startPoint, mp);
                    DrawingGauxiliaryAngle(canvas, startPoint, mp);
                }
                // After the centre is set, the guide runs from the centre and only the angle guide
                // is drawn with it.
                if (startPoint != null && center != null)
                {
                    DrawAuxLine(canvas, center, mp);
                    // Clearing the stored guide line stops a stale length guide from the earlier
                    // step showing around the centre.
                    AuxiliaryLine2D = null;//清除辅助线
                    DrawingGauxiliaryAngle(canvas, center, mp);
                }
            }

            //arc3辅助线
            if (_methodName == "PCA" || tempname == "pca")
            {
                // PCA guides follow the same two phases as PCE: from the start point until the
                // centre exists, then from the centre.
                if (startPoint != null && center == null)
                {
                    DrawAuxLine(canvas, startPoint, mp);
                    DrawingGauxiliaryLine(canvas, (40d / vportRt.Viewport.Scale), startPoint, mp);
                    DrawingGauxiliaryAngle(canvas, startPoint, mp);
                }
                if (startPoint != null && center != null)
                {
                    DrawAuxLine(canvas, center, mp);
                    AuxiliaryLine2D = null;//清除辅助线
                    DrawingGauxiliaryAngle(canvas, center, mp);
                }
            }

            //arc4辅助线
            if (_methodName == "PCL" || tempname == "pcl")
            {
                // Before the centre, PCL shows a plain line and clears both stored guides; after
                // it, the length guide runs from the start point, matching the chord-length
                // answer.
                if (startPoint != null && center == null)
                {
                    DrawAuxLine(canvas, startPoint, mp);
                    AuxiliaryLine2D = null;
                    AuxiliaryArc2D = null;
                }
                if (startPoint != null && center != null)
                {
                    DrawAuxLine(canvas, startPoint, mp);
                    DrawingGauxiliaryLine(canvas, (40d / vportRt.Viewport.Scale), startPoint, mp);
                    AuxiliaryArc2D = null;//清除弧线的辅助线
                }
            }

            //arc5辅助线
            if (_methodName == "PEA" || tempname == "pea")
            {
                // PEA has no length guide. Once its end point, kept in midPoint, exists, an angle
                // guide is drawn from the start point.
                if (startPoint != null && midPoint == null)
                {
                    DrawAuxLine(canvas, startPoint, mp);
                    AuxiliaryLine2D = null;
                    AuxiliaryArc2D = null;
                }
                if (startPoint != null && midPoint != null)
                {
                    DrawAuxLine(canvas, startPoint, mp);
                    AuxiliaryLine2D = null;//清除辅助线
                    DrawingGauxiliaryAngle(canvas, startPoint, mp);
                }
            }

            //arc7和arc8辅助线
            if (_methodName == "CPE" || _methodName == "CPA")
            {
                // These tests use _methodName only, which covers CPE and CPA whether started
                // directly or entered through a C option, since both entry stages set _methodName
                // by name.
                if (center != null && startPoint == null)
                {
                    DrawAuxLine(canvas, center, mp);
                    DrawingGauxiliaryLine(canvas, (40d / vportRt.Viewport.Scale), center, mp);
                    DrawingGauxiliaryAngle(canvas, center, mp);
                }
                if (center != null && startPoint != null)
                {
                    DrawAuxLine(canvas, center, mp);
                    AuxiliaryLine2D = null;//清除辅助线
                    DrawingGauxiliaryAngle(canvas, center, mp);
                }
            }

            //arc9辅助线
            if (_methodName == "CPL")
            {
                // CPL mirrors PCL, with the centre taken first.
                if (center != null && startPoint == null)
                {
                    DrawAuxLine(canvas, center, mp);
                    AuxiliaryLine2D = null;//清除辅助线
                    AuxiliaryArc2D = null;
                }
                if (center != null && startPoint != null)
                {
                    DrawAuxLine(canvas, startPoint, mp);
                    DrawingGauxiliaryLine(canvas, (40d / vportRt.Viewport.Scale), startPoint, mp);
                    AuxiliaryArc2D = null;//清除弧线的辅助线
                }
            }

            //arc6辅助线
            if (_methodName == "PER" || tempname == "per")
            {
                // The first PER phase needs both midPoint and endPoint null. Once endPoint is set,
                // the guides run from the end point to the cursor, where the radius point is being
                // picked.
                if (startPoint != null && midPoint == null && endPoint == null)
                {
                    DrawAuxLine(canvas, startPoint, mp);
                    AuxiliaryLine2D = null;
                    AuxiliaryArc2D = null;//清除弧线辅助线
                }
                if (startPoint != null && endPoint != null)
                {
                    DrawAuxLine(canvas, endPoint, mp);
                    DrawingGauxiliaryLine(canvas, (40d / vportRt.Viewport.Scale), endPoint, mp);
                    AuxiliaryArc2D = null;//清除弧线辅助线
                }
            }

            //arc11辅助线
            if (_methodName == "PED" || tempname == "ped" || _methodName == "CONTINUE")
            {
                // PED, its switched form and CONTINUE draw guides from startPoint for as long as
                // it is set, since the cursor is the direction or end being picked.
                if (startPoint != null)
                {
                    DrawAuxLine(canvas, startPoint, mp);
                    DrawingGauxiliaryLine(canvas, (40d / vportRt.Viewport.Scale), startPoint, mp);
                    DrawingGauxiliaryAngle(canvas, startPoint, mp);
                }
            }

            //arc2,1辅助线
            if (tempname == "pec")
            {
                // For the pec switch the end-point line is drawn only inside the outer tests,
                // which gives one line from the start point and, once the end point exists, a
                // second line from it.
                if (startPoint != null && midPoint == null)
                {
                    DrawAuxLine(canvas, startPoint, mp);

                    if (endPoint != null && midPoint == null)
                    {
                        DrawAuxLine(canvas, endPoint, mp);
                    }
                }
                if (startPoint != null && midPoint != null)
                {
                    DrawAuxLine(canvas, startPoint, mp);

                    if (endPoint != null && midPoint != null)
                    {
                        DrawAuxLine(canvas, endPoint, mp);
                    }
                }
            }
        }

        /// <summary>
        /// 绘制临时图形
        /// </summary>
        /// <param name="canvas"></param>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            // Draws the rubber-band arc. Each method starts previewing only once its first two
            // defining points are set.
            mp = inputer?.InputP;
            //arc1的正式绘制
            if (_methodName == "CreateARC"
                && tempname != "pce"
                && tempname != "pea"
                && tempname != "ped"
                && tempname != "per"
                && startPoint != null
                && midPoint != null)
            {
                // The three-point preview needs startPoint and midPoint, so nothing is drawn while
                // the second point is still being picked.
                DrawAuxArc(canvas, mp);
            }

            //ARC2正式绘制
            if (_methodName == "PCE" || tempname == "pce")
            {
                if (startPoint != null && center != null)
                {
                    DrawAuxArc(canvas, mp);
                }
            }

            //ARC3正式绘制
            if (_methodName == "PCA" || tempname == "pca")
            {
                if (startPoint != null && center != null)
                {
                    DrawAuxArc(canvas, mp);
                }
            }

            //ARC4正式绘制
            if (_methodName == "PCL" || tempname == "pcl")
            {
                // Points farther than one diameter from the start cannot be the end of a chord.
                // They are skipped so that no preview is attempted.
                if (startPoint != null && center != null && Vector2.Distance(startPoint, mp) <= Vector2.Distance(startPoint, center) * 2)
                {
                    DrawAuxArc(canvas, mp);
                }
            }

            //ARC5正式绘制
            if (_methodName == "PEA" && startPoint != null && midPoint != null)
            {
                // Tested on _methodName alone; the switched pea form is drawn by its own block
                // near the end of this method.
                DrawAuxArc(canvas, mp);
            }

            //ARC7和arc8正式绘制
            if (_methodName == "CPE" || _methodName == "CPA")
            {
                if (center != null && startPoint != null)
                {
                    DrawAuxArc(canvas, mp);
                }
            }

            //ARC9正式绘制
            if (_methodName == "CPL" && center != null && startPoint != null && Vector2.Distance(startPoint, mp) <= Vector2.Distance(startPoint, center) * 2)
            {
                DrawAuxArc(canvas, mp);
            }

            //ARC6正式绘制
            if (_methodName == "PER" && startPoint != null && endPoint != null)
            {
                DrawAuxArc(canvas, mp);
            }

            //ARC11正式绘制
            if (_methodName == "PED" && startPoint != null && midPoint != null)
            {
                DrawAuxArc(canvas, mp);
            }

            //ARC连续绘制
            if (_methodName == "CONTINUE" && startPoint != null && direction != null)
            {
                // direction can be null when the backward search in InputContinueAsync ended on an
                // element type that GetLastEleDirection does not support, and in that case this
                // preview is left out.
                DrawAuxArc(canvas, mp);
            }

            //ARC2,1正式绘制
            if (tempname == "pec" && startPoint != null && endPoint != null)
            {
                // The switched forms need endPoint, which PecEnd sets before the A, D or R choice,
                // so these previews appear only after that answer.
                DrawAuxArc(canvas, mp);
            }

            //ARC5,1正式绘制
            if (tempname == "pea" && startPoint != null && endPoint != null)
            {
                DrawAuxArc(canvas, mp);
            }

            //ARC11,1正式绘制
            if (tempname == "ped" && startPoint != null && endPoint != null)
            {
                DrawAuxArc(canvas, mp);
            }

            //ARC6,1正式绘制
            if (tempname == "per" && startPoint != null && endPoint != null)
            {
                DrawAuxArc(canvas, mp);
            }
        }

        /// <summary>
        /// 绘制拉伸中的弧线
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="element"></param>
        /// <param name="translate"></param>
        /// <param name="box"></param>
        public override void DrawStretch(LcCanvas2d canvas, LcElement element, Vector2 translate, Box2 box)
        {
            LcArc lcArc = element as LcArc;
            var drawPen = GetDrawPen(element, true);
            // Only the endpoint inside the stretch box moves. The mid point is kept, so the arc is
            // rebuilt through the moved point.
            if (box.ContainsPoint(lcArc.Startp))
            {
                var arc2D = Arc2d.CreateARC(lcArc.Startp + translate, lcArc.Midp, lcArc.Endp);
                // When both end points lie in the box, two separate previews are drawn, each
                // moving only one end, instead of one arc with both ends moved.
                canvas.DrawCurve(drawPen, arc2D, (Vector2)null);
            }
            if (box.ContainsPoint(lcArc.Endp))
            {
                var EndP = lcArc.Endp + translate;
                var arc2D = Arc2d.CreateARC(lcArc.Startp, lcArc.Midp, EndP);
                canvas.DrawCurve(drawPen, arc2D, (Vector2)null);
            }
        }

        /// <summary>
        /// Builds the preview arc for the active method with the cursor point p0 as the free input,
        /// applies the same clockwise/Ctrl normalisation as CreateArc, and draws it. With a global
        /// offset it also draws the offset arc and lines joining the ends.
        /// </summary>
        private void DrawAuxArc(LcCanvas2d canvas, Vector2 p0)
        {
            // If no block below matches, curArc stays a default Arc2d and the Center test at the
            // end decides whether it is drawn. The blocks are separate ifs, so when more than one
            // matches, the later one wins.
            Arc2d curArc = new Arc2d();
            if (_methodName == "CreateARC"
                && tempname != "pce"
                && tempname != "pca"
                && tempname != "pcl"
                && tempname != "pec"
                && tempname != "pea"
                && tempname != "per"
                && tempname != "ped")
            {
                // The same swap as in CreateArc is applied so the preview direction matches the
                // arc that will be created.
                curArc = Arc2d.CreateARC(startPoint, midPoint, p0);
                //检查正负角度，修改正负角度值
                if (curArc.IsClockwise || isCtrl)
                {
                    var sa = curArc.StartAngle;
                    var sp = curArc.Startp;
                    curArc.Startp = curArc.Endp;
                    curArc.Endp = sp;
                    curArc.StartAngle = curArc.EndAngle;
                    curArc.EndAngle = sa;
                    curArc.IsClockwise = false;
                    curArc.Midp = curArc.GetMidPoint(false);
                }
            }
            if (_methodName == "PCE" || _methodName == "CPE" || tempname == "pce")
            {
                // In the PCE and CPE forms, and after the C switch, the cursor is the end point.
                curArc = Arc2d.CreatePCE(startPoint, center, p0, false);
                //检查正负角度，修改正负角度值
                if (curArc.IsClockwise || isCtrl)
                {
                    var sa = curArc.StartAngle;
                    var sp = curArc.Startp;
                    curArc.Startp = curArc.Endp;
                    curArc.Endp = sp;
                    curArc.StartAngle = curArc.EndAngle;
                    curArc.EndAngle = sa;
                    curArc.IsClockwise = false;
                    curArc.Midp = curArc.GetMidPoint(false);
                }
            }
            if (_methodName == "PCA" || _methodName == "CPA" || tempname == "pca")
            {
                // For PCA and CPA the cursor is the end point; the created arc uses the typed
                // angle instead when one is given.
                curArc = Arc2d.CreatePCA(startPoint, center, p0);
                //检查正负角度，修改正负角度值
                if (curArc.IsClockwise || isCtrl)
                {
                    var sa = curArc.StartAngle;
                    var sp = curArc.Startp;
                    curArc.Startp = curArc.Endp;
                    curArc.Endp = sp;
                    curArc.StartAngle = curArc.EndAngle;
                    curArc.EndAngle = sa;
                    curArc.IsClockwise = false;
                    curArc.Midp = curArc.GetMidPoint(false);
                }
            }
            if (_methodName == "PCL" || _methodName == "CPL" || tempname == "pcl")
            {
                // For PCL and CPL the cursor is the end point; DrawTemp calls this only while the
                // cursor is within one diameter of the start point.
                curArc = Arc2d.CreatePCL(startPoint, center, p0);
                //检查正负角度，修改正负角度值
                if (curArc.IsClockwise || isCtrl)
                {
                    var sa = curArc.StartAngle;
                    var sp = curArc.Startp;
                    curArc.Startp = curArc.Endp;
                    curArc.Endp = sp;
                    curArc.StartAngle = curArc.EndAngle;
                    curArc.EndAngle = sa;
                    curArc.IsClockwise = false;
                    curArc.Midp = curArc.GetMidPoint(false);
                }
            }
            if (_methodName == "PEA")
            {
                // For PEA the fixed end point is in midPoint and the cursor supplies the third
                // point.
                curArc = Arc2d.CreatePEA(startPoint, midPoint, p0);
                //检查正负角度，修改正负角度值
                if (curArc.IsClockwise || isCtrl)
                {
                    var sa = curArc.StartAngle;
                    var sp = curArc.Startp;
                    curArc.Startp = curArc.Endp;
                    curArc.Endp = sp;
                    curArc.StartAngle = curArc.EndAngle;
                    curArc.EndAngle = sa;
                    curArc.IsClockwise = false;
                    curArc.Midp = curArc.GetMidPoint(false);
                }
            }
            if (_methodName == "PER")
            {
                // For PER both ends are fixed and the cursor is the radius point.
                curArc = Arc2d.CreatePER(startPoint, endPoint, p0);
                //检查正负角度，修改正负角度值

                if (curArc != null && curArc.IsClockwise || isCtrl)
                {
                    var sa = curArc.StartAngle;
                    var sp = curArc.Startp;
                    curArc.Startp = curArc.Endp;
                    curArc.Endp = sp;
                    curArc.StartAngle = curArc.EndAngle;
                    curArc.EndAngle = sa;
                    curArc.IsClockwise = false;
                    curArc.Midp = curArc.GetMidPoint(false);
                }
            }
            if (_methodName == "PED")
            {
                // For PED the end point is in midPoint and the cursor gives the start direction.
                curArc = Arc2d.CreatePED(startPoint, midPoint, p0);
                //检查正负角度，修改正负角度值
                if (curArc.IsClockwise || isCtrl)
                {
                    var sa = curArc.StartAngle;
                    var sp = curArc.Startp;
                    curArc.Startp = curArc.Endp;
                    curArc.Endp = sp;
                    curArc.StartAngle = curArc.EndAngle;
                    curArc.EndAngle = sa;
                    curArc.IsClockwise = false;
                    curArc.Midp = curArc.GetMidPoint(false);
                }
            }
            if (_methodName == "CONTINUE")
            {
                // Passing startPoint plus ten times the direction as the third point makes
                // CreatePED treat the previous element's end direction as the start tangent.
                curArc = Arc2d.CreatePED(startPoint, p0, startPoint + direction * 10);
                //检查正负角度，修改正负角度值
                if (curArc.IsClockwise || isCtrl)
                {
                    var sa = curArc.StartAngle;
                    var sp = curArc.Startp;
                    curArc.Startp = curArc.Endp;
                    curArc.Endp = sp;
                    curArc.StartAngle = curArc.EndAngle;
                    curArc.EndAngle = sa;
                    curArc.IsClockwise = false;
                    curArc.Midp = curArc.GetMidPoint(false);
                }
            }

            //切换到其他创建方法后的绘制
            if (tempname == "pec")
            {
                // In the pec flow the cursor is the centre. Start and end are already fixed.
                curArc = Arc2d.CreatePCE(startPoint, p0, endPoint, false);
                //检查正负角度，修改正负角度值
                if (curArc.IsClockwise || isCtrl)
                {
                    var sa = curArc.StartAngle;
                    var sp = curArc.Startp;
                    curArc.Startp = curArc.Endp;
                    curArc.Endp = sp;
                    curArc.StartAngle = curArc.EndAngle;
                    curArc.EndAngle = sa;
                    curArc.IsClockwise = false;
                    curArc.Midp = curArc.GetMidPoint(false);
                }
            }
            if (tempname == "pea")
            {
                // After the A switch from PecEnd the end point is in endPoint, not midPoint, and
                // the cursor supplies the third point.
                curArc = Arc2d.CreatePEA(startPoint, endPoint, p0);
                //检查正负角度，修改正负角度值
                if (curArc.IsClockwise || isCtrl)
                {
                    var sa = curArc.StartAngle;
                    var sp = curArc.Startp;
                    curArc.Startp = curArc.Endp;
                    curArc.Endp = sp;
                    curArc.StartAngle = curArc.EndAngle;
                    curArc.EndAngle = sa;
                    curArc.IsClockwise = false;
                    curArc.Midp = curArc.GetMidPoint(false);
                }
            }
            if (tempname == "ped")
            {
                curArc = Arc2d.CreatePED(startPoint, midPoint, p0);
                //检查正负角度，修改正负角度值
                if (curArc.IsClockwise || isCtrl)
                {
                    var sa = curArc.StartAngle;
                    var sp = curArc.Startp;
                    curArc.Startp = curArc.Endp;
                    curArc.Endp = sp;
                    curArc.StartAngle = curArc.EndAngle;
                    curArc.EndAngle = sa;
                    curArc.IsClockwise = false;
                    curArc.Midp = curArc.GetMidPoint(false);
                }
            }
            if (tempname == "per")
            {
                // After the R switch both ends are fixed in startPoint and endPoint, and the
                // cursor is the radius point.
                curArc = Arc2d.CreatePER(startPoint, endPoint, p0);
                //检查正负角度，修改正负角度值
                if (curArc.IsClockwise || isCtrl)
                {
                    var sa = curArc.StartAngle;
                    var sp = curArc.Startp;
                    curArc.Startp = curArc.Endp;
                    curArc.Endp = sp;
                    curArc.StartAngle = curArc.EndAngle;
                    curArc.EndAngle = sa;
                    curArc.IsClockwise = false;
                    curArc.Midp = curArc.GetMidPoint(false);
                }
            }

            var auxPen = GetAuxDrawPen();
            // The pen is fetched before this check, but nothing is drawn when the builder returned
            // no arc or an arc with no centre.
            if (curArc != null && curArc.Center != null)
            {
                // The offset flag and length are read from ViewportRuntime itself, not from
                // vportRt, and CreateArc reads the same two values, so the preview and the created
                // arc use one offset setting.
                if (ViewportRuntime.IsGlobalOffSet)
                {
                    // The plain arc is drawn in gray for reference, the offset arc with the aux
                    // pen, and two gray lines join the matching ends. The offset arc is obtained
                    // by wrapping the arc in a one-curve Polyline2d and taking the first curve of
                    // the result as an Arc2d.
                    canvas.DrawArc(Constants.AuxGrayPaint, curArc.Center, curArc.Radius, curArc.StartAngle, curArc.EndAngle, false);
                    Arc2d arc2d = OffsetApi.makeOffsetPolyline(new Polyline2d()
                    {
                        Curve2ds = { curArc }
                    }, true, ViewportRuntime.GlobalOffSetLength).Curve2ds.First() as Arc2d;
                    canvas.DrawArc(auxPen, arc2d.Center, arc2d.Radius, arc2d.StartAngle, arc2d.EndAngle, false);
                    canvas.DrawLine(Constants.AuxGrayPaint, curArc.Startp, arc2d.Startp);
                    canvas.DrawLine(Constants.AuxGrayPaint, curArc.Endp, arc2d.Endp);
                }
                else
                {
                    canvas.DrawArc(auxPen, curArc.Center, curArc.Radius, curArc.StartAngle, curArc.EndAngle, false);
                }
            }
        }

        private void DrawAuxLine(LcCanvas2d canvas, Vector2 p0, Vector2 p1)
        {
            // Unlike DrawDragGrip, no UCS matrix is passed, so the line is drawn in the
            // coordinates given.
            canvas.DrawLine(Constants.AuxOrangePaint, p0, p1);
        }

        #endregion 绘制线

        /// <summary>
        /// Removes the prompt after the base cancel, so the command line does not keep the last
        /// prompt text.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            commandCtrl.DeletePrompt();
        }

        /// <summary>
        /// 圆弧连续绘制时获取上一个图元末端的方向
        /// </summary>
        /// <param name="ele">上一个图元</param>
        /// <param name="startP">返回的连续绘制起点</param>
        /// <returns></returns>
        public Vector2 GetLastEleDirection(LcElement ele, out Vector2 startP)
        {
            // startP stays null when the element gives no continuation point. This happens for an
            // arc whose neither end equals arcLastPoint, and for unsupported element types.
            // InputContinueAsync relies on that null to keep searching earlier elements.
            startP = null;
            Vector2 direction = new Vector2();
            if (ele is LcLine)
            {
                //若是线段，计算两点之间的方向向量
                var lcLine = (LcLine)ele;
                // For example, a line from (0,0) to (3,4) gives direction (0.6, 0.8) and startP
                // (3,4), so the continued arc starts at the line's end and heads away from its
                // start.
                direction = (lcLine.End - lcLine.Start).Normalize();
                startP = lcLine.End;
            }
            else if (ele is LcArc)
            {
                //若是弧线相切，计算切线方向向量
                var lcArc = (LcArc)ele;
                // A stored arc may have been reversed when it was created. arcLastPoint records
                // which end the user actually finished at, so the tangent is taken at that end, in
                // the matching sense.
                if (lcArc.Endp != arcLastPoint && lcArc.Startp.Equals(arcLastPoint))
                {
                    // The flag passed to ArcTangential1 depends on which stored end matched
                    // arcLastPoint: true when it is Startp, false in the branch below when it is
                    // Endp.
                    direction = Arc2d.ArcTangential1(lcArc.Arc, arcLastPoint, true);//切线方向向量
                    startP = arcLastPoint;
                }
                else if (lcArc.Startp != arcLastPoint && lcArc.Endp.Equals(arcLastPoint))
                {
                    direction = Arc2d.ArcTangential1(lcArc.Arc, arcLastPoint, false);//切线方向向量
                    startP = arcLastPoint;
                }
            }
            else if (ele is LcPolyLine)
            {
                // For a polyline only its last segment matters. A line segment is wrapped in a
                // temporary LcLine so that the line branch can be reused.
                var LastCurve = ((LcPolyLine)ele).Curve2ds.Last();
                if (LastCurve is Line2d)
                {
                    var line = new LcLine(((Line2d)LastCurve).Start, ((Line2d)LastCurve).End);
                    // The recursive call goes through the LcLine branch, so startP becomes the
                    // segment's End.
                    direction = GetLastEleDirection(line, out Vector2 pss);
                    startP = pss;
                }
                else
                {
                    var Arc = LastCurve as Arc2d;
                    // The polyline arc's own IsClockwise is passed on as the flag, and its Endp is
                    // the start point whichever direction it runs.
                    if (Arc.IsClockwise)
                    {
                        direction = Arc2d.ArcTangential(Arc, true);//切线方向向量
                    }
                    else
                    {
                        direction = Arc2d.ArcTangential(Arc, false);//切线方向向量
                    }
                    startP = Arc.Endp;
                }
            }
            else
            {
                // Other element types give null, which is different from the zero vector that
                // supported types start with.
                return null;
            }

            return direction;
        }

        /// <summary>
        /// 按当前创建方法生成弧线并加入图纸
        /// </summary>
        /// <param name="lastEleEndP">创建的弧线的末端点</param>
        /// <returns></returns>
        private bool CreateArc(out Vector2 lastEleEndP)
        {
            // Builds the final arc from the fields gathered by the active stage, chooses the
            // branch by _methodName first and then by tempname, adds the arc to the active element
            // set, and outputs the arc's end point. The end point is used by GetLastEleDirection
            // for the next CONTINUE.
            Arc2d arc2D = new Arc2d();
            // The LcArc is created before any branch runs and is inserted at the end, whichever
            // branch matched.
            LcArc lcArc = this.docRt.Document.CreateObject<LcArc>();
            if (_methodName == "CreateARC"
                && tempname != "pce"
                && tempname != "pca"
                && tempname != "pcl"
                && tempname != "pec"
                && tempname != "pea"
                && tempname != "per"
                && tempname != "ped")
            {
                arc2D = Arc2d.CreateARC(startPoint, midPoint, endPoint);
                // Clockwise results, or any result while Ctrl is held, are normalised to
                // counter-clockwise by swapping the end points and angles. The tangent and LastEnd
                // are recorded before the swap, so they describe the arc as the user drew it.
                if (arc2D.IsClockwise || isCtrl)
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, true);
                    vportRt.LastEnd = arc2D.Endp;
                    var sa = arc2D.StartAngle;
                    var sp = arc2D.Startp;
                    arc2D.Startp = arc2D.Endp;
                    arc2D.Endp = sp;
                    arc2D.StartAngle = arc2D.EndAngle;
                    arc2D.EndAngle = sa;
                    //切换正反向后修改中点
                    arc2D.IsClockwise = false;
                    arc2D.Midp = arc2D.GetMidPoint(false);
                    // After the swap, the user's final point is stored in Startp. That is why it
                    // is returned here instead of Endp.
                    lastEleEndP = arc2D.Startp;
                }
                else
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, false);
                    vportRt.LastEnd = arc2D.Endp;
                    lastEleEndP = arc2D.Endp;
                }
            }
            else if (_methodName == "PCE" || _methodName == "CPE" || tempname == "pce")
            {
                // Serves PCE, CPE and the three-point C switch, all with the same startPoint,
                // center and endPoint fields.
                arc2D = Arc2d.CreatePCE(startPoint, center, endPoint, false);
                if (arc2D.IsClockwise || isCtrl)
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, true);
                    vportRt.LastEnd = arc2D.Endp;
                    var sa = arc2D.StartAngle;
                    var sp = arc2D.Startp;
                    arc2D.Startp = arc2D.Endp;
                    arc2D.Endp = sp;
                    arc2D.StartAngle = arc2D.EndAngle;
                    arc2D.EndAngle = sa;
                    //切换正反向后修改中点
                    arc2D.IsClockwise = false;
                    arc2D.Midp = arc2D.GetMidPoint(false);
                    lastEleEndP = arc2D.Startp;
                }
                else
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, false);
                    vportRt.LastEnd = arc2D.Endp;
                    lastEleEndP = arc2D.Endp;
                }
            }
            else if (_methodName == "PCA" || _methodName == "CPA" || tempname == "pca")
            {
                // temArg is set only when a number was typed instead of a point. "A" means
                // temangle replaces the picked end point.
                if (temArg != "A")
                {
                    // With a point answer, CreatePCA takes endPoint; after typing 90, for example,
                    // it takes temangle with the value 90 instead.
                    arc2D = Arc2d.CreatePCA(startPoint, center, endPoint);
                }
                else
                {
                    arc2D = Arc2d.CreatePCA(startPoint, center, temangle);
                }
                if (arc2D.IsClockwise || isCtrl)
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, true);
                    vportRt.LastEnd = arc2D.Endp;
                    var sa = arc2D.StartAngle;
                    var sp = arc2D.Startp;
                    arc2D.Startp = arc2D.Endp;
                    arc2D.Endp = sp;
                    arc2D.StartAngle = arc2D.EndAngle;
                    arc2D.EndAngle = sa;
                    //切换正反向后修改中点
                    arc2D.IsClockwise = false;
                    arc2D.Midp = arc2D.GetMidPoint(false);
                    lastEleEndP = arc2D.Startp;
                }
                else
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, false);
                    vportRt.LastEnd = arc2D.Endp;
                    lastEleEndP = arc2D.Endp;
                }
            }
            else if (_methodName == "PCL" || _methodName == "CPL" || tempname == "pcl")
            {
                // With a point answer, CreatePCL takes endPoint; after typing 6, for example, it
                // takes temlength with the value 6 instead.
                if (temArg != "L")
                {
                    arc2D = Arc2d.CreatePCL(startPoint, center, endPoint);
                }
                else
                {
                    arc2D = Arc2d.CreatePCL(startPoint, center, temlength);
                }
                if (arc2D.IsClockwise || isCtrl)
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, true);
                    vportRt.LastEnd = arc2D.Endp;
                    var sa = arc2D.StartAngle;
                    var sp = arc2D.Startp;
                    arc2D.Startp = arc2D.Endp;
                    arc2D.Endp = sp;
                    arc2D.StartAngle = arc2D.EndAngle;
                    arc2D.EndAngle = sa;
                    //切换正反向后修改中点
                    arc2D.IsClockwise = false;
                    arc2D.Midp = arc2D.GetMidPoint(false);
                    lastEleEndP = arc2D.Startp;
                }
                else
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, false);
                    vportRt.LastEnd = arc2D.Endp;
                    lastEleEndP = arc2D.Endp;
                }
            }

            //弧线5
            else if (_methodName == "PEA")
            {
                // For PEA the end point is in midPoint and the third argument is either the picked
                // endPoint or, with temArg A, the typed angle.
                if (temArg != "A")
                {
                    arc2D = Arc2d.CreatePEA(startPoint, midPoint, endPoint);
                }
                else
                {
                    arc2D = Arc2d.CreatePEA(startPoint, midPoint, temangle);
                }
                if (arc2D.IsClockwise || isCtrl)
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, true);
                    vportRt.LastEnd = arc2D.Endp;
                    var sa = arc2D.StartAngle;
                    var sp = arc2D.Startp;
                    arc2D.Startp = arc2D.Endp;
                    arc2D.Endp = sp;
                    arc2D.StartAngle = arc2D.EndAngle;
                    arc2D.EndAngle = sa;

                    //切换正反向后修改中点
                    arc2D.IsClockwise = false;

                    arc2D.Midp = arc2D.GetMidPoint(false);
                    lastEleEndP = arc2D.Startp;
                }
                else
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, false);
                    vportRt.LastEnd = arc2D.Endp;
                    lastEleEndP = arc2D.Endp;
                }
            }
            //弧线6
            else if (_methodName == "PER")
            {
                // For PER the third point is in midPoint, the radius point picked at the last
                // prompt; with temArg R, the typed radius in temRadius replaces it.
                if (temArg != "R")
                {
                    arc2D = Arc2d.CreatePER(startPoint, endPoint, midPoint);
                }
                else
                {
                    arc2D = Arc2d.CreatePER(startPoint, endPoint, temRadius);
                }
                if (arc2D.IsClockwise || isCtrl)
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, true);
                    vportRt.LastEnd = arc2D.Endp;
                    var sa = arc2D.StartAngle;
                    var sp = arc2D.Startp;
                    arc2D.Startp = arc2D.Endp;
                    arc2D.Endp = sp;
                    arc2D.StartAngle = arc2D.EndAngle;
                    arc2D.EndAngle = sa;
                    //切换正反向后修改中点
                    arc2D.IsClockwise = false;
                    arc2D.Midp = arc2D.GetMidPoint(false);
                    lastEleEndP = arc2D.Startp;
                }
                else
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, false);
                    vportRt.LastEnd = arc2D.Endp;
                    lastEleEndP = arc2D.Endp;
                }
            }
            //弧线11
            else if (_methodName == "PED")
            {
                // This branch swaps only the two angles and clears IsClockwise; Startp, Endp and
                // Midp keep the values CreatePED gave them.
                arc2D = Arc2d.CreatePED(startPoint, midPoint, endPoint);
                if (arc2D.IsClockwise || isCtrl)
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, true);
                    vportRt.LastEnd = arc2D.Endp;
                    arc2D.IsClockwise = false;
                    var sa = arc2D.StartAngle;
                    arc2D.StartAngle = arc2D.EndAngle;
                    arc2D.EndAngle = sa;
                    lastEleEndP = arc2D.Startp;
                }
                else
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, false);
                    vportRt.LastEnd = arc2D.Endp;
                    lastEleEndP = arc2D.Endp;
                }
            }
            else if (_methodName == "CONTINUE")
            {
                // The same tangent-point trick as the CONTINUE preview, so the created arc matches
                // what was shown.
                arc2D = Arc2d.CreatePED(startPoint, endPoint, startPoint + direction * 10);

                //检查正负角度，修改正负角度值
                if (arc2D.IsClockwise || isCtrl)
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, true);
                    vportRt.LastEnd = arc2D.Endp;
                    arc2D.IsClockwise = false;
                    var sa = arc2D.StartAngle;
                    arc2D.StartAngle = arc2D.EndAngle;
                    arc2D.EndAngle = sa;
                    lastEleEndP = arc2D.Startp;
                }
                else
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, false);
                    vportRt.LastEnd = arc2D.Endp;
                    lastEleEndP = arc2D.Endp;
                }
            }

            //切换到其他创建方法后的创建
            else if (tempname == "ped")
            {
                arc2D = Arc2d.CreatePED(startPoint, endPoint, temendpoint);
                if (arc2D.IsClockwise || isCtrl)
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, true);
                    vportRt.LastEnd = arc2D.Endp;
                    var sa = arc2D.StartAngle;
                    var sp = arc2D.Startp;
                    arc2D.Startp = arc2D.Endp;
                    arc2D.Endp = sp;
                    arc2D.StartAngle = arc2D.EndAngle;
                    arc2D.EndAngle = sa;
                    //切换正反向后修改中点
                    arc2D.IsClockwise = false;
                    arc2D.Midp = arc2D.GetMidPoint(false);
                    lastEleEndP = arc2D.Startp;
                }
                else
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, false);
                    vportRt.LastEnd = arc2D.Endp;
                    lastEleEndP = arc2D.Endp;
                }
            }
            else if (tempname == "pec")
            {
                // For the E switch, center holds the third answer and endPoint the second.
                arc2D = Arc2d.CreatePCE(startPoint, center, endPoint, false);
                if (arc2D.IsClockwise || isCtrl)
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, true);
                    vportRt.LastEnd = arc2D.Endp;
                    var sa = arc2D.StartAngle;
                    var sp = arc2D.Startp;
                    arc2D.Startp = arc2D.Endp;
                    arc2D.Endp = sp;
                    arc2D.StartAngle = arc2D.EndAngle;
                    arc2D.EndAngle = sa;
                    //切换正反向后修改中点
                    arc2D.IsClockwise = false;
                    arc2D.Midp = arc2D.GetMidPoint(false);
                    lastEleEndP = arc2D.Startp;
                }
                else
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, false);
                    vportRt.LastEnd = arc2D.Endp;
                    lastEleEndP = arc2D.Endp;
                }
            }
            else if (tempname == "pea")
            {
                arc2D = Arc2d.CreatePEA(startPoint, endPoint, temendpoint);
                if (arc2D.IsClockwise || isCtrl)
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, true);
                    vportRt.LastEnd = arc2D.Endp;
                    var sa = arc2D.StartAngle;
                    var sp = arc2D.Startp;
                    arc2D.Startp = arc2D.Endp;
                    arc2D.Endp = sp;
                    arc2D.StartAngle = arc2D.EndAngle;
                    arc2D.EndAngle = sa;
                    //切换正反向后修改中点
                    arc2D.IsClockwise = false;
                    arc2D.Midp = arc2D.GetMidPoint(false);
                    lastEleEndP = arc2D.Startp;
                }
                else
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, false);
                    vportRt.LastEnd = arc2D.Endp;
                    lastEleEndP = arc2D.Endp;
                }
            }
            else if (tempname == "per")
            {
                arc2D = Arc2d.CreatePER(startPoint, endPoint, temendpoint);
                if (arc2D.IsClockwise || isCtrl)
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, true);
                    vportRt.LastEnd = arc2D.Endp;
                    var sa = arc2D.StartAngle;
                    var sp = arc2D.Startp;
                    arc2D.Startp = arc2D.Endp;
                    arc2D.Endp = sp;
                    arc2D.StartAngle = arc2D.EndAngle;
                    arc2D.EndAngle = sa;
                    //切换正反向后修改中点
                    arc2D.IsClockwise = false;
                    arc2D.Midp = arc2D.GetMidPoint(false);
                    lastEleEndP = arc2D.Startp;
                }
                else
                {
                    vportRt.CreateNormalize = Arc2d.ArcTangential(arc2D, false);
                    vportRt.LastEnd = arc2D.Endp;
                    lastEleEndP = arc2D.Endp;
                }
            }
            else
            {
                // None of the branches matched, so arc2D stays as a default Arc2d and lastEleEndP
                // is null.
                lastEleEndP = null;
            }
            //圆弧偏移
            lcArc.Curve = arc2D;
            // With a global offset active, the stored curve is replaced by its offset copy. The
            // aux preview draws the same offset, so the preview matches the created arc.
            if (ViewportRuntime.IsGlobalOffSet)
            {
                Arc2d newArc = OffsetApi.makeOffsetPolyline(new Polyline2d()
                {
                    Curve2ds = { arc2D }
                }, true, ViewportRuntime.GlobalOffSetLength).Curve2ds.First() as Arc2d;
                lcArc.Curve = newArc;
            }
            // The arc goes into the same ActiveElementSet that InputContinueAsync scans, so it can
            // serve as the base of a later CONTINUE.
            vportRt.ActiveElementSet.InsertElement(lcArc);
            // Clearing the selection here keeps the new arc from being picked up again by the
            // selection logic.
            docRt.Action.ClearSelects();//防止选择多次选择自己
            // The result is always true, and every call in this class ignores it.
            return true;
        }

        #region 对话框修改弧线

        /// <summary>
        /// Each observer pairs a getter for display with a setter that goes through SetProps,
        /// except the sweep, length, area and normal entries, which have getters only. Coordinates
        /// and radius are shown rounded to 4 decimal places, while start and end angles are shown
        /// in whole degrees; a stored StartAngle of π/3, for example, shows as 60.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            return new List<PropertyObserver>()
            {
                new PropertyObserver(){Name="StartpX",DisplayName="起点 X 坐标",Getter=ele => Math.Round((ele as LcArc).Startp.X,4),
                    Setter=(ele, value) =>{
                        LcArc arc = (ele as LcArc);
                        // Only X changes, and Y is read back from the arc; typing 7 on an arc that
                        // starts at (2,3), for example, sets the start to (7,3).
                        var pos = new Vector2(Convert.ToDouble(value), arc.Startp.Y);
                        arc.SetProps((LcArc.PN_Start, pos));
                    } },
                new PropertyObserver(){Name="StartpY",DisplayName="起点 Y 坐标",Getter=ele =>Math.Round((ele as LcArc).Startp.Y,4),
                    Setter=(ele, value) =>{
                        LcArc arc = (ele as LcArc);
                        double val1 = Convert.ToDouble(value);
                        var pos = new Vector2(arc.Startp.X, val1);
                        // Both the X and Y setters use the PN_Start key with a full point, so
                        // SetProps receives the whole new position.
                        arc.SetProps((LcArc.PN_Start, pos));
                    } },
               new PropertyObserver(){Name="CenterX",DisplayName="圆心 X 坐标",Getter=ele =>Math.Round((ele as LcArc).Center.X,4),
                    Setter=(ele, value) =>{
                        LcArc arc = (ele as LcArc);
                        var pos = new Vector2(Convert.ToDouble(value), arc.Center.Y);
                        arc.SetProps((LcArc.PN_Center, pos));
                    } },
                new PropertyObserver(){Name="CenterY",DisplayName="圆心 Y 坐标",Getter=ele =>Math.Round((ele as LcArc).Center.Y,4),
                    Setter=(ele, value) =>{
                        LcArc arc = (ele as LcArc);
                        double val1 = Convert.ToDouble(value);
                        var pos = new Vector2(arc.Center.X, val1);
                        arc.SetProps((LcArc.PN_Center, pos));
                    } },
                 new PropertyObserver(){Name="EndpX",DisplayName="端点 X 坐标",Getter=ele =>Math.Round((ele as LcArc).Endp.X,4),
                    Setter=(ele, value) =>{
                        LcArc arc = (ele as LcArc);
                        var pos = new Vector2(Convert.ToDouble(value), arc.Endp.Y);
                        arc.SetProps((LcArc.PN_End, pos));
                    } },
                new PropertyObserver(){Name="EndpY",DisplayName="端点 Y 坐标",Getter=ele =>Math.Round((ele as LcArc).Endp.Y,4),
                    Setter=(ele, value) =>{
                        LcArc arc = (ele as LcArc);
                        double val1 = Convert.ToDouble(value);
                        var pos = new Vector2(arc.Endp.X, val1);
                        arc.SetProps((LcArc.PN_End, pos));
                    } },
                              new PropertyObserver(){Name="Radius",DisplayName="半径",Getter=ele =>Math.Round((ele as LcArc).Radius,4),
                    Setter=(ele, value) =>{
                        LcArc arc = (ele as LcArc);
                      double val1 = Convert.ToDouble(value);
                        arc.SetProps((LcArc.PN_Radius, val1));
                    } },
                       new PropertyObserver(){Name="StartAngle",DisplayName="起点角度",Getter=ele =>Math.Round((ele as LcArc).StartAngle*180/Math.PI),
                    Setter=(ele, value) =>{
                        LcArc arc = (ele as LcArc);
                        double val1 = Convert.ToDouble(value);
                        // Degrees from the dialog are converted back to radians before they are
                        // stored, so typing 45 stores about 0.7854.
                        arc.SetProps((LcArc.PN_StartAngle, val1 * Math.PI / 180));
                    } },
                           new PropertyObserver(){Name="EndAngle",DisplayName="端点角度",Getter=ele =>Math.Round((ele as LcArc).EndAngle*180/Math.PI),
                    Setter=(ele, value) =>{
                        LcArc arc = (ele as LcArc);
                        double val1 = Convert.ToDouble(value);
                        arc.SetProps((LcArc.PN_EndAngle, val1 * Math.PI / 180));
                    } },
                new PropertyObserver(){Name="SumAngle",DisplayName="总角度",Getter=ele =>{
                    double startAngle=(ele as LcArc).StartAngle*180/Math.PI;
                    // The sweep is the counter-clockwise difference in degrees. For example, end
                    // 30° minus start 300° gives -270, which becomes 90.
                    double endAngle=(ele as LcArc).EndAngle*180/Math.PI-startAngle;
                    if(endAngle<0)
                        endAngle=endAngle+360;
                    return endAngle;
                    } },
                 new PropertyObserver(){Name="arcLength",DisplayName="弧长",Getter=ele =>{
                     double startAngle=(ele as LcArc).StartAngle*180/Math.PI;
                    double endAngle=(ele as LcArc).EndAngle*180/Math.PI-startAngle;
                     if(endAngle<0)
                         endAngle=endAngle+360;
                     // Arc length is radius times the sweep in radians. For example, radius 2 with
                     // a 90° sweep gives 2·π/2 ≈ 3.1416.
                     endAngle=endAngle*(Math.PI/180);
                    return (ele as LcArc).Radius*endAngle;
                    } },
                  new PropertyObserver(){Name="Area",DisplayName="面积",Getter=ele =>{
                     double startAngle=(ele as LcArc).StartAngle*180/Math.PI;
                    double endAngle=(ele as LcArc).EndAngle*180/Math.PI-startAngle;
                     if(endAngle<0)
                         endAngle=endAngle+360;
                     endAngle=endAngle*(Math.PI/180);
                    // This is the area of the circular segment between the arc and its chord,
                    // r²/2·(θ − sin θ). For radius 2 and a 90° sweep it gives 2·(π/2 − 1) ≈
                    // 1.1416.
                    return Math.Pow((ele as LcArc).Radius,2)/2*(endAngle-Math.Sin(endAngle));
                    } },
                 new PropertyObserver(){Name="NormalX",DisplayName="法向 X 坐标",Getter=ele => 0},
                   new PropertyObserver(){Name="NormalY",DisplayName="法向 Y 坐标",Getter=ele => 0},
                     new PropertyObserver(){Name="NormalZ",DisplayName="法向 Z 坐标",Getter=ele => 1},
            };
        }

        #endregion 对话框修改弧线
    }
}
