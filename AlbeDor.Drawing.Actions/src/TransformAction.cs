/*
 * Runs five interactive editing commands on drawing elements in a viewport: scale, rotate, move,
 * mirror and offset. Each command is an async prompt sequence. It takes the document's current
 * selection or prompts for one, then awaits point, text or element inputers stage by stage,
 * jumping between stages through labels and goto, and finally changes, copies or inserts elements.
 * As the stages complete, their results go into instance fields: base and reference points,
 * angles, ratios, side distances and preview flags. DrawTrans and the Draw methods read these
 * fields on each repaint to draw guide lines and return a preview matrix. CurrentTransform, set
 * when a command starts, selects which preview runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.Runtime;
using ThreeJs4Net;
using System.Globalization;
using AlbeDor.MathLib.Offset;
using System.Reflection.Emit;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Keeps one command's progress in instance fields. A command method writes base points,
    /// angles, ratios, distances and draw flags as each prompt completes. The Draw methods read the
    /// same fields on every repaint while the command waits on an inputer. The static members are
    /// shared by every instance: the prompt table, the mirror delete default and the last rotation
    /// angle.
    /// </summary>
    public class TransformAction : ViewPortRtAction, ITransformDrawer
    {
        public static string CommandName;

        /// <summary>
        /// Prompt table read by position: index 0 is SCALE, 1 ROTATE, 2 MOVE, 3 MIRROR and 4
        /// OFFSET. Each command reads its Steps by index and passes Options to an inputer as the
        /// prompt text, so reordering entries or steps changes which prompt each stage shows.
        /// MirrorTransform rewrites Steps[3].Options of its entry at run time, so this static array
        /// is also mutable state.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[] {
            new LcCreateMethod(){ Name="SCALE",Description="缩放", Steps = new LcCreateStep[] {
                new LcCreateStep(){Name="Step0",Options = "SCALE 选择对象: "},
                new LcCreateStep(){Name="Step1",Options = "SCALE 指定基点: "},
                new LcCreateStep(){Name="Step2",Options = "SCALE 指定比例因子或[复制(C) 参照(R)]: "},
                new LcCreateStep(){Name="Step3",Options = "SCALE 指定参照长度: "},
                new LcCreateStep(){Name="Step4",Options = "SCALE 指定参照长度: 指定第二点: "},
                new LcCreateStep(){Name="Step5",Options = "SCALE 指定新的长度或 [点(P)]:"},
                new LcCreateStep(){Name="Step6",Options = "SCALE 指定第一点: "},
                new LcCreateStep(){Name="Step7",Options = "SCALE 指定第一点: 指定第二点: "},} },
            new LcCreateMethod(){ Name="ROTATE",Description="旋转", Steps = new LcCreateStep[] {
                new LcCreateStep(){Name="Step0",Options = "ROTATE 选择对象: "},
                new LcCreateStep(){Name="Step1",Options = "ROTATE 指定基点: "},
                new LcCreateStep(){Name="Step2",Options = "ROTATE 指定旋转角度或[复制(C) 参照(R)]: "},
                new LcCreateStep(){Name="Step3",Options = "ROTATE 指定参照角: "},
                new LcCreateStep(){Name="Step4",Options = "ROTATE 指定参照角: 指定第二点: "},
                new LcCreateStep(){Name="Step5",Options = "ROTATE 指定新角度或[点(P)]: "},
                new LcCreateStep(){Name="Step6",Options = "ROTATE 指定第一点: "},
                new LcCreateStep(){Name="Step7",Options = "ROTATE 指定第一点: 指定第二点: "},} },
            new LcCreateMethod(){ Name="MOVE",Description="平移", Steps = new LcCreateStep[] {
                new LcCreateStep(){Name="Step0",Options = "MOVE 选择对象: "},
                new LcCreateStep(){Name="Step1",Options = "MOVE 指定基点或[位移(D)]: "},
                new LcCreateStep(){Name="Step2",Options = "MOVE 指定第二个点: "},
                new LcCreateStep(){Name="Step3",Options = "MOVE 指定位移: "},} },
            new LcCreateMethod(){ Name="MIRROR",Description="镜像", Steps = new LcCreateStep[] {
                new LcCreateStep(){Name="Step0",Options = "MIRROR 选择对象: "},
                new LcCreateStep(){Name="Step1",Options = "MIRROR 指定镜像线的第一点: "},
                new LcCreateStep(){Name="Step2",Options = "MIRROR 指定镜像线的第二点: "},
                new LcCreateStep(){Name="Step3",Options = "MIRROR 要删除源对象吗?[是(Y) 否(N)]："},
               } },
                new LcCreateMethod(){ Name="OFFSET",Description="偏移", Steps = new LcCreateStep[] {
                new LcCreateStep(){Name="Step0",Options = "OFFSET 指定偏移距离或 [通过(T) 删除(E) 图层(L)]: "},
                new LcCreateStep(){Name="Step1",Options = "OFFSET 指定偏移距离或 [通过(T) 删除(E) 图层(L)]: 指定第二点"},
                new LcCreateStep(){Name="Step2",Options = "OFFSET 选择要偏移的对象，或 [退出(E) 放弃(U)]: "},
                new LcCreateStep(){Name="Step3",Options = "OFFSET 指定要偏移的那一侧上的点，或[退出(E) 多个(M) 放弃(U)]: "},
                new LcCreateStep(){Name="Step4",Options = "OFFSET 要在偏移后删除源对象吗 ？[是(Y) 否(N)]: "},
                new LcCreateStep(){Name="Step5",Options = "OFFSET 指定要偏移的那一侧上的点，或[退出(E) 放弃(U)]: <指定下一个对象>"},
                new LcCreateStep(){Name="Step6",Options = "OFFSET 输入偏移对象的图层选项 [当前(C) 源(S)]: "},} },
        };

        protected CancellationTokenSource? cts;
        protected bool isFinish = false;

        /// <summary>
        /// Each command sets this to its method name: SCALE, ROTATE, MOVE, MIRROR or OFFSET.
        /// DrawTrans switches on exactly these strings to pick the preview, so any other value
        /// draws nothing.
        /// </summary>
        private string CurrentTransform;
        /// <summary>
        /// Anchor of the current command: the scale or rotate centre, the move start (the origin in
        /// displacement mode), the first mirror-line point, or the first point of the offset
        /// two-point distance. The preview methods return null while it is null. OffSetTransform
        /// sets it to null when the distance is typed at the second prompt, so DrawOffSet stops
        /// drawing the rubber band.
        /// </summary>
        private Vector2 basePoint;
        /// <summary>
        /// Second point: the move destination, the other end of the mirror line, or the second
        /// point of the offset distance. DrawMirror shows the delete choice only once this is set.
        /// DrawOffSet draws the distance rubber band only while it is null.
        /// </summary>
        private Vector2 endPoint;
        /// <summary>
        /// Point picked to define the rotation direction from basePoint. Scale keeps its own local
        /// picked point instead.
        /// </summary>
        private Vector2 rotatePoint;
        /// <summary>
        /// Ends of the reference segment picked in the R path of scale and rotate. The base point
        /// also anchors the orange preview line while the second point is still pending.
        /// </summary>
        private Vector2 referBasePoint;
        private Vector2 referEndPoint;
        /// <summary>
        /// Points of the P path, which measures the new length or angle between two picked points
        /// instead of from basePoint.
        /// </summary>
        private Vector2 referPBasePoint;
        private Vector2 referPEndPoint;
        /// <summary>
        /// Final rotation in radians, as passed to Rotate and RotateInRadian.
        /// </summary>
        private double rotateAngle;
        /// <summary>
        /// Scale factor applied to the elements. It is derived at the end of ScaleTransform from
        /// whichever inputs were given.
        /// </summary>
        private double scaleRatio;
        /// <summary>
        /// Out target of every Double.TryParse in the prompt loops. Its value means something only
        /// right after a successful parse.
        /// </summary>
        private double number;
        /// <summary>
        /// Reference angle stored negated, in radians, so adding it to a picked or typed new angle
        /// yields new minus reference. For example, a reference of 30 degrees and a new angle of 90
        /// degrees rotate by 60 degrees.
        /// </summary>
        private double referAngle;
        /// <summary>
        /// Reference length for scaling, typed or measured between two points. The new length is
        /// divided by it to get the factor; 0 means no reference was given.
        /// </summary>
        private double referLength;
        /// <summary>
        /// Explicit scale factor, typed directly or computed as new length over reference length. 0
        /// means the factor still has to come from a picked point.
        /// </summary>
        private double scaleReferLength;
        /// <summary>
        /// Preview flags. referDrawLine1 draws from referBasePoint and referPDrawLine from
        /// referPBasePoint. referDrawLine2 suppresses the plain base line while a reference point
        /// is awaited. referDraw makes the previews return no matrix, and referScale makes
        /// DrawScale scale relative to referLength.
        /// </summary>
        private bool referDrawLine1;
        private bool referDrawLine2;
        private bool referPDrawLine;
        private bool referDraw;
        private bool referScale;

        /// <summary>
        /// Elements the command works on: the document's current selection or the inputer's result.
        /// DrawCache and the Draw methods iterate it, so it must be set before the first repaint
        /// that calls them.
        /// </summary>
        private List<LcElement> selectedElements;
        /// <summary>
        /// Each command creates its inputers anew with the current editor. Their isCancelled flags
        /// are checked after every await.
        /// </summary>
        private ElementSetInputer ElementSetInputer { get; set; }
        private ElementInputerOnce ElementInputerOnce { get; set; }
        private CmdTextInputer CmdTextInputer { get; set; }
        private TextInputer TextInputer { get; set; }
        private PointInputer PointInputer { get; set; }

        /// <summary>
        /// Source object of the offset. DrawOffSet previews only while this is non-null, so the
        /// command sets it back to null after each finished offset and on undo.
        /// </summary>
        private LcElement selectedElement;
        /// <summary>
        /// Working clone that OffSetFinalExecute changes and that is then inserted. The source
        /// stays untouched unless delete-after-offset is on.
        /// </summary>
        private LcElement offSetLcElement;
        private double offsetLength;
        /// <summary>
        /// Base offset distance from the first prompt. Undo, each finished single offset and the
        /// start of a new object restore both side distances to it. Multiple mode adds it to a side
        /// after each copy.
        /// </summary>
        private double offsetInitialLength;
        /// <summary>
        /// Side distances. Count1 is used on the side whose unit normal has a positive X, or
        /// outside a circle, arc or ellipse; Count2 on the other side. A value of 0 means the
        /// offset passes through the picked side point.
        /// </summary>
        private double offsetMLengthCount1;
        private double offsetMLengthCount2;
        /// <summary>
        /// Side point of the offset, either picked or taken from the inputer's Extent when a number
        /// is typed.
        /// </summary>
        private Vector2 offSetOptionPoint;
        /// <summary>
        /// When true, the source is removed after an offset; in multiple mode, when that mode ends.
        /// </summary>
        private bool OffsetAfterDelete;

        /// <summary>
        /// Static, so the mirror delete choice carries over to the next MIRROR run and is shown as
        /// the prompt default. Empty input keeps it.
        /// </summary>
        private static bool IsMirrorDelsoure = false;
        /// <summary>
        /// Last rotation angle in radians, shown as the edit value by DrawRotate. Static, so it
        /// survives between rotations.
        /// </summary>
        private static double BeforerRotateAngle;

        /// <summary>
        /// Set before prompts whose preview changes with the cursor. This class sets it but never
        /// clears it.
        /// </summary>
        public bool NeedUpdateCache { get; set; }

        public TransformAction(IDocumentEditor docEditor) : base(docEditor)
        {

        }

        /// <summary>
        /// Leaves the editor unset. SetViewport binds the viewport and returns this, so
        /// construction and binding can be chained.
        /// </summary>
        public TransformAction() 
        {
        }

        public TransformAction SetViewport(ViewportRuntime vportRt)
        {
            base.SetViewPort(vportRt);
            return this;
        }

        #region 缩放
        /// <summary>
        /// Collects a selection and a base point, then gets a factor by one of several paths. It
        /// can be a typed number, or a picked point measured against half the selection width. It
        /// can also come from a reference length (R) compared with a new length that is typed,
        /// picked from the base point, or measured between two points (P). C turns on copy mode and
        /// asks again. Every path ends at contine, which builds one scale matrix about basePoint
        /// and applies it.
        /// </summary>
        public async void ScaleTransform(string[] args)
        {
            // Records the action name for the base class before any prompt is shown.
            this.StartAction("ScaleTransform");

            CurrentTransform = "SCALE";
            Vector2 scalePoint = new Vector2();
            LcCreateMethod scaleMethod = TransformAction.CreateMethods[0];
            bool copy = false;

            this.ElementSetInputer = new ElementSetInputer(docEditor);
            this.CmdTextInputer = new CmdTextInputer(docEditor);
            this.PointInputer = new PointInputer(docEditor);
            double length = 0;
            InputResult step2Result = null;
            InputResult step3Result = null;
            InputResult step4Result = null;
            InputResult step5Result = null;

            // A selection made before the command starts is used as is, and the select prompt is
            // skipped.
            if (docRt.Action.SelectedElements.Count > 0)
            {
                selectedElements = docRt.Action.SelectedElements;
            }
            else
            {
                while (true)
                {
                    var step1Option = scaleMethod.Steps[0];
                    // Selection prompt. It repeats until a non-empty set arrives; cancel or a null
                    // result aborts the command.
                    this.ElementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                    var step1Result = await this.ElementSetInputer.Execute(step1Option.Options);

                    // The cast yields null when ValueX is not an element list. The null-result
                    // check below ends the command before Count is read in that case.
                    selectedElements = step1Result?.ValueX as List<LcElement>;
                    if (ElementSetInputer.isCancelled)
                    {
                        this.Cancel();
                        return;
                    }
                    if (step1Result == null)
                    {
                        this.Cancel();
                        return;
                    }
                    if (selectedElements.Count > 0)
                    {
                        break;
                    }
                    else
                    {
                        this.PointInputer.WriteInfo("无效选择", "", "");
                    }
                }
            }

            while (true)
            {
                var step2Option = scaleMethod.Steps[1];
                // Base-point prompt in coordinate mode. A picked point ends the loop; typed text
                // must parse as a number.
                this.PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                step2Result = await this.PointInputer.Execute(step2Option.Options, false);
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step2Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step2Result.ValueX != null)
                {
                    break;
                }
                else
                {
                    // A typed number ends the loop. The point the inputer placed in Extent, if
                    // any, becomes ValueX and so the base point.
                    if (Double.TryParse(step2Result.Option, out number))
                    {                           
                        if(step2Result.Extent != null)
                        {
                            step2Result.ValueX = step2Result.Extent;
                        }
                        break;
                    }else
                         PointInputer.WriteInfo("点无效", "", "");
                }
            }

            basePoint = (Vector2)step2Result.ValueX;

            while (true)
            {
                var step3Option = scaleMethod.Steps[2];
                this.PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                // Factor prompt. A picked point ends the loop, C sets copy and asks again, and R
                // jumps to the reference path. A number becomes the explicit factor; anything else
                // re-prompts with a hint.
                step3Result = await this.PointInputer.Execute(step3Option.Options, false);
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step3Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step3Result.ValueX != null)
                {
                    break;
                }
                else
                {
                    // Copy only changes how the result is applied at the end. The loop continues,
                    // so a factor is still required.
                    if(step3Result.Option!=null && step3Result.Option.ToUpper() == "C")
                    {
                        copy = true;
                    }
                    else if (step3Result.Option != null && step3Result.Option.ToUpper() == "R")
                    {
                        // Before jumping, switches the preview to reference mode: no matrix and no
                        // base line until the reference is complete.
                        referDrawLine2 = true;
                        referDraw = true;
                        goto refer;
                    }
                    else
                    {
                        if (Double.TryParse(step3Result.Option, out number))
                        {
                            // A typed factor is used as is; for example, 2 doubles every element
                            // about basePoint.
                            scaleReferLength=Convert.ToDouble(step3Result.Option.ToString());
                            break;
                        }
                        else
                        {
                            this.PointInputer.WriteInfo("需要数值距离、第二点或选项关键字。", "", "");

                        }
                    }
                   
                }
            }
            // A picked point leaves scaleReferLength at 0, so the end block derives the factor
            // from this point and the selection box.
            scalePoint = (Vector2)step3Result.ValueX;
            goto contine;

        // Reference path: first point of the reference length, or a typed length that skips
        // straight to the new-length prompt.
        refer:
            while (true)
            {
                var step4Option = scaleMethod.Steps[3];
                this.PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                step4Result = await this.PointInputer.Execute(step4Option.Options, false);
                // The preview now draws from the reference base point to the cursor instead of
                // from basePoint.
                referDrawLine1 = true;
                referDrawLine2 = false;
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step4Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step4Result.ValueX != null)
                {
                    break;
                }
                else
                {
                
                    if (Double.TryParse(step4Result.Option, out number))
                    {
                        referLength = number;
                        goto point;
                    }
                    else
                    {
                        this.PointInputer.WriteInfo("需要数值距离 或两点。", "", "");
                    }
                }
            }

            // Second reference point. A typed number here also sets the reference length and skips
            // ahead.
            referBasePoint = (Vector2)step4Result.ValueX;
            while (true)
            {
                var step5Option = scaleMethod.Steps[4];
                this.PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                step5Result = await this.PointInputer.Execute(step5Option.Options, false);
                // From here DrawScale returns a matrix again, scaled relative to referLength.
                referDraw = false;
                referScale = true;
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step5Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step5Result.ValueX != null)
                {
                    break;
                }
                else
                {

                    if (Double.TryParse(step5Result.Option, out number))
                    {
                        referLength = number;
                        goto point;
                    }
                    else
                    {
                        this.PointInputer.WriteInfo("需要数值距离 或两点。", "", "");
                    }
                }
            }
            referEndPoint = (Vector2)step5Result.ValueX;
            // The reference length is the distance between the two points; (0,0) and (3,4) give 5.
            referLength=Vector2.Distance(referBasePoint,referEndPoint);
            referDrawLine1 = false;

        // New-length prompt. A picked point is measured from basePoint, a number is divided by the
        // reference length, and P measures the new length between two further points.
        point:
            while (true)
            {
                NeedUpdateCache = true;
                var step6Option = scaleMethod.Steps[5];
                this.PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                var step6Result = await this.PointInputer.Execute(step6Option.Options, false);
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step6Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step6Result.ValueX != null)
                {
                    scalePoint = (Vector2)step6Result.ValueX;
                    // With a reference of 5 and a point 10 from basePoint this is 2. The end block
                    // computes the same ratio into scaleRatio, because scaleReferLength is still
                    // 0.
                    length = Vector2.Distance(basePoint, scalePoint)/referLength;
                    goto contine;
                }
                else
                {
                    if(step6Result.Option != null && step6Result.Option.ToUpper() == "P")
                    {
                        referDrawLine2= true;
                        referDraw = true;
                        goto p;
                    }else
                    {
                        if (Double.TryParse(step6Result.Option, out number))
                        {
                            // Typed new length over reference length; 15 against a reference of 5
                            // gives a factor of 3.
                            scaleReferLength = number / referLength;
                            goto contine;
                        }
                        else
                        {
                            this.PointInputer.WriteInfo("需要数值距离、第二点或选项关键字。", "", "");
                            continue;
                        }
                    }

                }
            // P path, first point. A typed number here is used as the new length; any other text
            // returns to the new-length prompt through continue.
            p:
                NeedUpdateCache = true;
                var step7Option = scaleMethod.Steps[6];
                this.PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                var step7Result = await this.PointInputer.Execute(step7Option.Options, false);
                referPDrawLine = true;
                referDrawLine2 = false;
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step7Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step7Result.ValueX == null)
                {
                    if (Double.TryParse(step7Result.Option, out number))
                    {
                        scaleReferLength = number / referLength;
                        goto contine;
                    }
                    else
                    {
                        this.PointInputer.WriteInfo("需要数值距离 或两点。", "", "");
                        continue;
                    }
                }
                // Both P-path points are needed before the new length is measured.
                referPBasePoint = (Vector2)step7Result.ValueX;
                NeedUpdateCache=true;
                var step8Option = scaleMethod.Steps[6];
                this.PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                var step8Result = await this.PointInputer.Execute(step8Option.Options, false);
                referDraw = false;
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step8Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step8Result.ValueX != null)
                {
                    referPEndPoint = (Vector2)step8Result.ValueX;
                    // The new length between the two P points is divided by the reference length;
                    // points 6 apart against a reference of 3 give 2.
                    scaleReferLength = Vector2.Distance(referPBasePoint, referPEndPoint) / referLength;
                    referPDrawLine = false;
                    break;
                }
                else
                {

                    if (Double.TryParse(step8Result.Option, out number))
                    {
                        scaleReferLength = number / referLength;
                        goto contine;
                    }
                    else
                    {
                        // After an invalid entry the loop starts again at the new-length prompt,
                        // not at the P prompts.
                        this.PointInputer.WriteInfo("需要数值距离 或两点。", "", "");
                    }
                }
            }
        // Union of all selected bounding boxes, needed when the factor is measured against half
        // its width.
        contine:
            Box2 selBox = null;
            foreach(LcElement ele in selectedElements)
            {
                if (selBox == null)
                    selBox = ele.BoundingBox.Clone();
                else
                    selBox.Union(ele.BoundingBox);
            }
           
            Matrix3 mat = new Matrix3();
            // With no explicit factor and no reference, the ratio is the base-to-point distance
            // over half the selection box width. For example, a width of 20 and a distance of 15
            // gives 1.5.
            if (scaleReferLength==0)
            {
                // scaleReferLength of 0 with a non-zero referLength means the new length was
                // picked as a point in reference mode.
                if (referLength != 0)
                {
                    // In reference mode, the ratio is the base-to-point distance over the
                    // reference length.
                    scaleRatio = Vector2.Distance(basePoint, scalePoint) / referLength;
                    mat = Matrix3.GetScale(basePoint, scaleRatio);//缩放矩阵
                }
                else
                {
                    Vector2 center = (basePoint + scalePoint) / 2;
                    // Box-based matrix built from the base point, the picked point and the
                    // selection box. scaleRatio below is the matching factor passed to Scale.
                    mat = Matrix3.GetScale(basePoint, scalePoint, selBox);//缩放矩阵
                    scaleRatio = Vector2.Distance(basePoint, scalePoint) / (selBox.Width / 2);
                }               
                
            }           
            else
            {
                 // Explicit or reference-derived factor; the matrix and the element factor use the
                 // same number.
                 mat = Matrix3.GetScale(basePoint, scaleReferLength);//缩放矩阵
                 scaleRatio = scaleReferLength;
            }
            // Copy mode asks each element's ElementAction to create a scaled duplicate; otherwise
            // the element itself is scaled with the factor and matrix.
            foreach (LcElement ele in selectedElements)
            {
               
                if (length == 0)
                {
                    if (copy)
                    {
                        var rtElement = ele.RtAction as ElementAction;
                        rtElement.CreateElement(ele, scaleRatio, mat);
                    }
                    else
                    {
                        ele.Scale(scaleRatio, mat);//缩放元素
                    }
                  
                    continue;
                }
                if (copy)
                {
                    var rtElement = ele.RtAction as ElementAction;
                    rtElement.CreateElement(ele, scaleRatio, mat);
                }
                else 
                {
                    ele.Scale(scaleRatio, mat);//缩放元素
                }             
            }
            this.EndAction();
        }
        #endregion

        #region 旋转
        /// <summary>
        /// Follows the same prompt structure as ScaleTransform but produces an angle in radians.
        /// The angle is typed in degrees, taken from basePoint to a picked point, or built as a new
        /// angle minus a reference angle (R, with P for a new angle between two points). The result
        /// is applied inside one document transaction, with hosted embedded elements carried along.
        /// </summary>
        public async void RotateTransform(string[] args)
        {
            this.StartAction("RotateTransform");
            bool copy = false;
            CurrentTransform = "ROTATE";
            LcCreateMethod rotateMethod = TransformAction.CreateMethods[1];
            this.ElementSetInputer = new ElementSetInputer(docEditor);
            this.CmdTextInputer = new CmdTextInputer(docEditor);
            this.PointInputer = new PointInputer(docEditor);
            InputResult step2Result = null;
            InputResult step3Result = null;
            InputResult step4Result = null;
            InputResult step5Result = null;

            if (docRt.Action.SelectedElements.Count > 0)
            {
                selectedElements = docRt.Action.SelectedElements;
            }
            else
            {
                while (true)
                {
                    var step1Option = rotateMethod.Steps[0];
                    this.ElementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                    var step1Result = await this.ElementSetInputer.Execute(step1Option.Options);

                    selectedElements = step1Result?.ValueX as List<LcElement>;
                    if (ElementSetInputer.isCancelled)
                    {
                        this.Cancel();
                        return;
                    }
                    if (step1Result == null)
                    {
                        this.Cancel();
                        return;
                    }
                    if (selectedElements.Count > 0)
                    {
                        break;
                    }
                    else
                    {
                        this.PointInputer.WriteInfo("无效选择", "", "");
                    }
                }
            }

            while (true)
            {
                var step2Option = rotateMethod.Steps[1];
                this.PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                step2Result = await this.PointInputer.Execute(step2Option.Options, false);
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step2Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step2Result.ValueX != null)
                {
                    break;
                }
                else
                {
                    if (Double.TryParse(step2Result.Option, out number))
                    {
                        if (step2Result.Extent != null)
                        {
                            step2Result.ValueX = step2Result.Extent;
                        }
                        break;
                    }
                    else
                        PointInputer.WriteInfo("点无效", "", "");
                }
            }

            basePoint = (Vector2)step2Result.ValueX;

            while (true)
            {
                NeedUpdateCache = true;
                var step3Option = rotateMethod.Steps[2];
                this.PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                step3Result = await this.PointInputer.Execute(step3Option.Options, false);
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step3Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step3Result.ValueX != null)
                {
                    break;
                }
                else
                {
                    if (step3Result.Option != null && step3Result.Option.ToUpper() == "C")
                    {
                        copy = true;
                    }
                    else if (step3Result.Option != null && step3Result.Option.ToUpper() == "R")
                    {
                        referDrawLine2 = true;
                        referDraw = true;
                        goto refer;
                    }
                    else
                    {
                        if (Double.TryParse(step3Result.Option, out number))
                        {
                            // Typed angles are in degrees; 90 becomes π/2 radians. The static
                            // field keeps the value for the next preview label.
                            rotateAngle=MathEx.DegToRad(number);
                            BeforerRotateAngle = rotateAngle;
                            goto contine;
                        }
                        else
                        {
                            this.PointInputer.WriteInfo("需要有效的数值角度、第二点或选项关键字。", "", "");
                        }
                    }

                }
            }
            rotatePoint = (Vector2)step3Result.ValueX;
            // Angle of the line from basePoint to the picked point, as computed by
            // Vector2.GetAngle.
            rotateAngle = Vector2.GetAngle(basePoint, rotatePoint);
            BeforerRotateAngle = rotateAngle;
            goto contine;
        refer:
            while (true)
            {
                var step4Option = rotateMethod.Steps[3];
                this.PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                step4Result = await this.PointInputer.Execute(step4Option.Options, false);
                referDrawLine1 = true;
                referDrawLine2 = false;
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step4Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step4Result.ValueX != null)
                {
                    break;
                }
                else
                {

                    if (Double.TryParse(step4Result.Option, out number))
                    {
                        // A typed reference angle is stored negated so it can be added later; a
                        // reference of 45 becomes -π/4.
                        referAngle = -MathEx.DegToRad(number);
                        goto point;
                    }
                    else
                    {
                        this.PointInputer.WriteInfo("需要有效的数值角度 或两点。", "", "");
                    }
                }
            }

            referBasePoint = (Vector2)step4Result.ValueX;
            while (true)
            {
                var step5Option = rotateMethod.Steps[4];
                this.PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                step5Result = await this.PointInputer.Execute(step5Option.Options, false);
                referDraw = false;
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step5Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step5Result.ValueX != null)
                {
                    break;
                }
                else
                {

                    if (Double.TryParse(step5Result.Option, out number))
                    {
                        referAngle = -MathEx.DegToRad(number);
                        goto point;
                    }
                    else
                    {
                        this.PointInputer.WriteInfo("需要有效的数值角度 或两点。", "", "");
                    }
                }
            }
            referEndPoint = (Vector2)step5Result.ValueX;

            // The reference angle is the direction of the two reference points, negated for the
            // same reason.
            referAngle =-Vector2.GetAngle(referBasePoint, referEndPoint);
            referDrawLine1 = false;

        point:
            while (true)
            {
                NeedUpdateCache = true;
                var step6Option = rotateMethod.Steps[5];
                this.PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                var step6Result = await this.PointInputer.Execute(step6Option.Options, false);
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step6Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step6Result.ValueX != null)
                {
                    rotatePoint = (Vector2)step6Result.ValueX;
                    // Picked new direction minus the reference: a reference of 30 degrees and a
                    // pick at 120 degrees rotate by 90 degrees.
                    rotateAngle = Vector2.GetAngle(basePoint, rotatePoint)+referAngle;
                    BeforerRotateAngle = rotateAngle;
                    goto contine;
                }
                else
                {
                    if (step6Result.Option != null && step6Result.Option.ToUpper() == "P")
                    {
                        referDrawLine2 = true;
                        referDraw = true;
                        goto p;
                    }
                    else
                    {
                        if (Double.TryParse(step6Result.Option, out number))
                        {
                            rotateAngle = MathEx.DegToRad(number)+referAngle;
                            BeforerRotateAngle = rotateAngle;
                            goto contine;
                        }
                        else
                        {
                            this.PointInputer.WriteInfo("需要有效的数值角度 或两点。", "", "");
                            continue;
                        }
                    }

                }
            p:
                NeedUpdateCache = true;
                var step7Option = rotateMethod.Steps[6];
                this.PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                var step7Result = await this.PointInputer.Execute(step7Option.Options, false);
                referPDrawLine = true;
                referDrawLine2 = false;
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step7Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step7Result.ValueX == null)
                {
                    if (Double.TryParse(step7Result.Option, out number))
                    {
                        rotateAngle = MathEx.DegToRad(number)+referAngle;
                        BeforerRotateAngle = rotateAngle;
                        goto contine;
                    }
                    else
                    {
                        this.PointInputer.WriteInfo("需要有效的数值角度 或两点。", "", "");
                        continue;
                    }
                }
                referPBasePoint = (Vector2)step7Result.ValueX;
                NeedUpdateCache = true;
                var step8Option = rotateMethod.Steps[6];
                this.PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                var step8Result = await this.PointInputer.Execute(step8Option.Options, false);
                referDraw = false;
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step8Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step8Result.ValueX != null)
                {
                    referPEndPoint = (Vector2)step8Result.ValueX;
                    // P path: the direction between the two P points, minus the reference angle.
                    rotateAngle = Vector2.GetAngle(referPBasePoint, referPEndPoint)+referAngle;
                    BeforerRotateAngle = rotateAngle;
                    referPDrawLine = false;
                    break;
                }
                else
                {

                    if (Double.TryParse(step8Result.Option, out number))
                    {
                        rotateAngle = MathEx.DegToRad(number)+referAngle;
                        BeforerRotateAngle = rotateAngle;                   
                        goto contine;
                    }
                    else
                    {
                        this.PointInputer.WriteInfo("需要有效的数值角度 或两点。", "", "");
                    }
                }
            }
            // Batch bookkeeping runs before elements change. The batch type passed here is Move
            // for rotation as well.
            contine:
            BatchProcessElesManager.OnBatchProcessBefore(selectedElements, docRt.Document, BatchType.Move);

            // One transaction covers the whole selection. The inner catch reports a failing
            // element in a toast and goes on with the rest. The outer catch clears the batch state
            // and disposes the transaction without committing.
            using (Transaction tr = docRt.Document.StartTransaction())
            {
                try
                {
                    foreach (LcElement ele in selectedElements)
                    {
                        try
                        {
                            if (copy)
                            {
                                // Copy mode leaves the source in place and creates a duplicate
                                // from the same rotation about basePoint. Embedded elements are
                                // not duplicated in this path.
                                var mat = Matrix3.RotateInRadian(rotateAngle, basePoint);
                                var rtElement = ele.RtAction as ElementAction;
                                rtElement.CreateElement(ele, mat);
                                continue;
                            }
                            ele.Rotate(basePoint, rotateAngle);//旋转元素       
                            //宿主的关联元素也需要旋转
                            if (ele is IEmbed embedEle)
                            {
                                // Embedded elements follow their host only when they are not
                                // selected themselves, so an element in both roles is rotated
                                // once.
                                foreach (var emb in embedEle.EmbedAssociations)
                                {
                                    if (ele == emb.Host && !selectedElements.Any(n => n == emb.Embed))
                                    {
                                        (emb.Embed as LcElement).Rotate(basePoint, rotateAngle);
                                    }
                                }
                            }
                            // Opens each processed element for write in the transaction before the
                            // commit.
                            tr.GetObject<LcElement>(ele.Id, OpenMode.ForWrite);
                        }
                        catch (Exception ex)
                        {
                            AppRuntime.UISystem.ShowWarningToast("元素旋转报错", $"{ele.Id}_{ele.Type.Name}_{ex.Message}", 3000);
                        }

                    }
                    tr.Commit();
                }
                catch (Exception)
                {
                    BatchProcessElesManager.Clear(docRt.Document);
                    tr.Dispose();
                }
            }
            //处理批量元素
            foreach (var ele in selectedElements)
            {
                // Runs for every selected element, including ones that failed or were copied.
                ele.OnTransformAfter();
            }
            this.EndAction();
        }
        #endregion

        #region 位移
        /// <summary>
        /// Selects elements, drops those on locked layers, then takes a base point and a second
        /// point. With D it takes a displacement measured from the origin instead. The move runs in
        /// one transaction, re-indexes each moved element in the viewport's element tree, and
        /// carries along hosted embedded elements.
        /// </summary>
        public async void MoveTransform(string[] args)
        {
            this.StartAction("MoveTransform");
            CurrentTransform = "MOVE";
            LcCreateMethod moveMethod = TransformAction.CreateMethods[2];
            this.ElementSetInputer = new ElementSetInputer(docEditor);
            this.CmdTextInputer = new CmdTextInputer(docEditor);
            this.PointInputer = new PointInputer(docEditor);
            InputResult step2Result = null;

            if (docRt.Action.SelectedElements.Count > 0)
            {
                selectedElements = docRt.Action.SelectedElements;
                // A preselected set skips the select prompt but still goes through the
                // locked-layer filter.
                goto next;
            }
        start:
            while (true)
            {
                var step1Option = moveMethod.Steps[0];
                this.ElementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                var step1Result = await this.ElementSetInputer.Execute(step1Option.Options);
                selectedElements = step1Result?.ValueX as List<LcElement>;
                if (ElementSetInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step1Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (selectedElements.Count > 0)
                {
                    break;
                }
                else
                {
                    this.PointInputer.WriteInfo("无效选择", "", "");
                }
            }
        next:
            while (true)
            {

                // The filter runs on each pass. If every element is on a locked layer, the command
                // returns to the select prompt.
                selectedElements.RemoveAll(ele => ele.GetLayerValue().IsLocked);

                if (selectedElements.Count == 0)
                {
                    goto start;
                   
                }
                var step2Option = moveMethod.Steps[1];
                this.PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                step2Result = await this.PointInputer.Execute(step2Option.Options, false);
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step2Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step2Result.ValueX != null)
                {
                    break;
                }
                else
                {
                    if (step2Result.Option != null && step2Result.Option.ToUpper() == "D")
                    {
                        // Displacement mode puts the base at the origin, so the next point is used
                        // as the offset vector; entering (10,5) moves by 10 along X and 5 along Y.
                        basePoint = new Vector2(0, 0);
                        goto ddd;
                    }
                    else
                    {
                        if (Double.TryParse(step2Result.Option, out number))
                        {
                            if (step2Result.Extent != null)
                            {
                                step2Result.ValueX = step2Result.Extent;
                            }
                            break;
                        }
                        else
                            PointInputer.WriteInfo("需要点或选项关键字", "", "");
                    }

                }
            }

            basePoint = (Vector2)step2Result.ValueX;
        gonext:
            NeedUpdateCache = true;
            var step3Option = moveMethod.Steps[2];
            // Second-point prompt in length-and-angle mode. A typed number uses the inputer's
            // Extent as the point; other text re-prompts.
            this.PointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
            var step3Result = await this.PointInputer.Execute(step3Option.Options, false);
            if (PointInputer.isCancelled)
            {
                this.Cancel();
                // This cancel path also ends the action before returning.
                this.EndAction();
                return;
            }
            if (step3Result == null)
            {
                this.Cancel();
                return;
            }
            if (step3Result.ValueX != null)
            {
                endPoint = (Vector2)step3Result.ValueX;
                goto contine;
            }
            else
            {
                if (Double.TryParse(step3Result.Option, out number))
                {
                    if (step3Result.Extent != null)
                    {
                        step3Result.ValueX = step3Result.Extent;
                    }
                }
                else
                {
                    PointInputer.WriteInfo("点无效。", "", "");
                    goto gonext;
                }


            }
            endPoint = (Vector2)step3Result.ValueX;
            goto contine;

        // Displacement prompt. Invalid text returns to the second-point prompt with basePoint
        // still at the origin.
        ddd:
            var step4Option = moveMethod.Steps[3];
            this.PointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
            var step4Result = await this.PointInputer.Execute(step4Option.Options, false);
            if (PointInputer.isCancelled)
            {
                this.Cancel();
                return;
            }
            if (step4Result == null)
            {
                this.Cancel();
                return;
            }
            else
            {
                if (step4Result.ValueX != null)
                {
                    endPoint = (Vector2)step4Result.ValueX;
                }
                else
                {
                    if (Double.TryParse(step4Result.Option, out number))
                    {
                        if (step4Result.Extent != null)
                        {
                            step4Result.ValueX = step4Result.Extent;
                        }
                    }
                    else
                    {
                        PointInputer.WriteInfo("点无效。", "", "");
                        goto gonext;
                    }
                

                }
                endPoint = (Vector2)step4Result.ValueX;
            }
                                

        contine:
            BatchProcessElesManager.OnBatchProcessBefore(selectedElements, docRt.Document, BatchType.Move);

            using (Transaction tr = docRt.Document.StartTransaction())
            {
                try
                {
                    foreach (LcElement ele in selectedElements)
                    {
                        try
                        {
                            // Bounding box taken before the move, so the element tree can find the
                            // entry to update.
                            var boundingBox = ele.BoundingBox.Clone();
                            ele.Move(basePoint, endPoint);//平移元素

                            // Only elements attached to a document with a model space are
                            // re-indexed.
                            if (ele.Document != null && ele.Document.ModelSpace != null)
                            {
                                //更新相关的rtaction
                                vportRt.ActiveElementSet.RestElementTree(ele, boundingBox);
                            }
                            //宿主的关联元素也需要移动
                            if (ele is IEmbed embedEle)
                            {
                                foreach (var emb in embedEle.EmbedAssociations)
                                {
                                    if (ele == emb.Host && !selectedElements.Any(n => n == emb.Embed))
                                    {
                                        (emb.Embed as LcElement).Move(basePoint, endPoint);
                                    }
                                }
                            }

                            tr.GetObject<LcElement>(ele.Id, OpenMode.ForWrite);
                        }
                        catch (Exception ex)
                        {
                            AppRuntime.UISystem.ShowWarningToast("元素移动报错", $"{ele.Id}_{ele.Type.Name}_{ex.Message}", 3000);
                        }

                    }
                    tr.Commit();
                }
                catch (Exception)
                {
                    BatchProcessElesManager.Clear(docRt.Document);
                    tr.Dispose();
                }
            }
            //处理批量元素
            foreach (var ele in selectedElements)
            {
                // Post-processing runs after the transaction, for every selected element.
                ele.OnBatchInsertAfter();
            }




            this.EndAction();

        }
        #endregion

        #region 镜像
        /// <summary>
        /// Selects elements, takes the two mirror-line points and asks whether to delete the
        /// source. It then either mirrors each element in place (delete) or inserts a mirrored
        /// clone. Clone ids are recorded so the document can sync drive-graph duplicates, and
        /// hosted embedded elements outside the selection are mirrored too.
        /// </summary>
        public async void MirrorTransform(string[] args)
        {
            this.StartAction("MirrorTransform");
            CurrentTransform = "MIRROR";
            LcCreateMethod mirrorMethod = TransformAction.CreateMethods[3];
            this.ElementSetInputer = new ElementSetInputer(docEditor);
            this.CmdTextInputer = new CmdTextInputer(docEditor);
            this.PointInputer = new PointInputer(docEditor);
            InputResult step2Result = null;
            InputResult step3Result = null;
            // A new list, so the AddRange below copies the preselection into it. The prompt branch
            // replaces it with the inputer's list.
            selectedElements = new List<LcElement>();//存放镜像对象的变量，初始化
            if (docRt.Action.SelectedElements.Count > 0)//如果已有选中的对象，将其加入列表
            {
                selectedElements.AddRange(docRt.Action.SelectedElements);

            }
            else
            while (true)
            {
                var step1Option = mirrorMethod.Steps[0];
                this.ElementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                var step1Result = await this.ElementSetInputer.Execute(step1Option.Options);

                selectedElements = step1Result?.ValueX as List<LcElement>;
                if (ElementSetInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step1Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (selectedElements.Count > 0)
                {
                    break;
                }
                else
                {
                    this.PointInputer.WriteInfo("无效选择", "", "");
                }
            }

            while (true)
            {
                var step2Option = mirrorMethod.Steps[1];
                this.PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                step2Result = await this.PointInputer.Execute(step2Option.Options, false);
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step2Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step2Result.ValueX != null)
                {
                    break;
                }
                else
                {
                    if (Double.TryParse(step2Result.Option, out number))
                    {
                        if (step2Result.Extent != null)
                        {
                            step2Result.ValueX = step2Result.Extent;
                        }
                        break;
                    }
                    else
                        PointInputer.WriteInfo("二维点无效", "", "");
                }
            }

            basePoint = (Vector2)step2Result.ValueX;


            while (true)
            {
                // Second mirror-line point. While it is pending, DrawMirror previews the mirror
                // about the line from basePoint to the cursor.
                NeedUpdateCache = true;
                var step3Option = mirrorMethod.Steps[2];
                this.PointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
                step3Result = await this.PointInputer.Execute(step3Option.Options, false);
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step3Result == null)
                {
                    this.Cancel();
                    return;
                }
                if (step3Result.ValueX != null)
                {
                    break;
                }
                else
                {
                    if (Double.TryParse(step3Result.Option, out number))
                    {
                        if (step3Result.Extent != null)
                        {
                            step3Result.ValueX = step3Result.Extent;
                        }
                        break;
                    }
                    else
                        PointInputer.WriteInfo("二维点无效", "", "");
                }
            }

            endPoint = (Vector2)step3Result.ValueX;

            while (true)
            {
                var step4Option = mirrorMethod.Steps[3];
                // The prompt text is rebuilt on each pass with the current default appended,
                // writing into the shared static table.
                step4Option.Options = "MIRROR 要删除源对象吗?[是(Y) 否(N)]："+((IsMirrorDelsoure==true)?"<是>":"<否>");
                this.CmdTextInputer.InputSystem.DynamicInput.SetInputEditValue();
                // Empty input or a comma keeps the current default. Y and N set it, other
                // non-numeric text keeps it, and numeric text asks again.
                var step4Result = await this.CmdTextInputer.Execute(step4Option.Options);//输入mirrortext
                if (CmdTextInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step4Result == null)
                {
                    Cancel();
                    return;
                }
                else if (step4Result.ValueX.ToString() == "" || step4Result.ValueX.ToString() == ",")
                {
                    break;
                }
                else if (step4Result.ValueX != null && step4Result.ValueX.ToUpper() == "Y")
                {
                    IsMirrorDelsoure = true;
                    break;
                }
                else if (step4Result.ValueX != null && step4Result.ValueX.ToUpper() == "N")
                {
                    IsMirrorDelsoure = false;
                    break;
                }
                else
                {
                    if (!Double.TryParse(step4Result.ValueX, out number))
                    {
                        break;
                    }
                }

            }


            var matIdentity = Matrix3.GetMirror(basePoint, endPoint);//镜像矩阵
            // Collects the new clones and the embedded elements handled here; each gets
            // OnBatchInsertAfter at the end.
            List<LcElement> MirrorRemoveList = new List<LcElement>();
            // Maps source id to clone id, with keys compared without case. It is passed to the
            // document once all elements are done.
            Dictionary<string, string> mirroredElementIdMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (LcElement ele in selectedElements)
            {
                var rtData = ele.RtAction;
                // Component instances and other elements differ only in the document given to
                // Initilize: the active element set's document or the runtime document.
                if (ele is IComponentInstance)
                {                    
                    if (IsMirrorDelsoure)
                        ele.Mirror(basePoint, endPoint);
                    else
                    {
                        LcElement newEle = ele.Clone();
                        newEle.Mirror(basePoint, endPoint);
                        newEle.Initilize(vportRt.ActiveElementSet.Document);
                        vportRt.ActiveElementSet.InsertElement(newEle);
                        TrackMirroredGraphDuplicate(mirroredElementIdMap, ele, newEle);
                        MirrorRemoveList.Add(newEle);
                    }
                }
                else
                {
                    if (IsMirrorDelsoure)
                        ele.Mirror(basePoint, endPoint);
                    else
                    {
                        LcElement newEle = ele.Clone();
                        newEle.Mirror(basePoint, endPoint);
                        newEle.Initilize(docRt.Document);
                        vportRt.ActiveElementSet.InsertElement(newEle);
                        TrackMirroredGraphDuplicate(mirroredElementIdMap, ele, newEle);
                        MirrorRemoveList.Add(newEle);
                    }
                }


                // Embedded elements follow their host when not selected. With delete on they are
                // mirrored in place; otherwise a mirrored clone is inserted. In both cases the
                // original is added to the list.
                if (ele is IEmbed embedEle)
                {
                    foreach (var emb in embedEle.EmbedAssociations)
                    {
                        if (ele == emb.Host && !selectedElements.Any(n => n == emb.Embed))
                        {
                            LcElement eleOut = emb.Embed as LcElement;
                            if (IsMirrorDelsoure)
                                eleOut.Mirror(basePoint, endPoint);

                            else
                            {
                                LcElement newEleOutEle = eleOut.Clone();
                                newEleOutEle.Mirror(basePoint, endPoint);
                                newEleOutEle.Initilize(vportRt.ActiveElementSet.Document);
                                vportRt.ActiveElementSet.InsertElement(newEleOutEle);
                                TrackMirroredGraphDuplicate(mirroredElementIdMap, eleOut, newEleOutEle);
                                MirrorRemoveList.Add(newEleOutEle);
                            }
                            MirrorRemoveList.Add(eleOut);

                        }
                    }
                }


            }

            // The sync runs only when at least one clone id was recorded.
            if (mirroredElementIdMap.Count > 0)
                docRt.Document.SyncDriveGraphDuplicatedElements(mirroredElementIdMap);

            foreach (var e in MirrorRemoveList)
            {
                e.OnBatchInsertAfter();
            }
            this.EndAction();
        }

        /// <summary>
        /// Records a source-to-duplicate id pair as invariant-culture strings, so id 42 becomes
        /// "42" whatever the locale. Null arguments and ids of 0 or less are skipped. A later pair
        /// for the same source replaces the earlier one.
        /// </summary>
        private static void TrackMirroredGraphDuplicate(
            Dictionary<string, string> elementIdMap,
            LcElement source,
            LcElement duplicate)
        {
            if (elementIdMap == null || source == null || duplicate == null || source.Id <= 0 || duplicate.Id <= 0)
            {
                return;
            }

            elementIdMap[source.Id.ToString(CultureInfo.InvariantCulture)] =
                duplicate.Id.ToString(CultureInfo.InvariantCulture);
        }
        #endregion

        #region 偏移
        /// <summary>
        /// Prompts for a distance: typed, two points, T for through, E for delete-after, or L for
        /// layer. It then loops: pick an object, pick a side point, offset a clone of the object,
        /// pick the next object. M at the side prompt enters multiple mode, where each further side
        /// point makes another copy one base distance farther out. Exit or cancel ends the loop;
        /// undo restores the side distances.
        /// </summary>
        public async void OffSetTransform(string[] args)
        {
            this.StartAction("OffSetTransform");
            CurrentTransform = "OFFSET";
            LcCreateMethod offSetMethod = TransformAction.CreateMethods[4];
            this.ElementSetInputer = new ElementSetInputer(docEditor);
            this.CmdTextInputer = new CmdTextInputer(docEditor);
            this.PointInputer = new PointInputer(docEditor);
            this.ElementInputerOnce=new ElementInputerOnce(docEditor);
            selectedElements = new List<LcElement>();
            if (docRt.Action.SelectedElements.Count > 0)
            {
                selectedElements.AddRange(docRt.Action.SelectedElements);
                // The preselection is copied and then cleared. With exactly one element, that
                // element is used as the object without a pick.
                docRt.Action.ClearSelects();
            }

        start:
            while (true)
            {

                var step1Option = offSetMethod.Steps[0];
                // Distance prompt; its result can be a point, a keyword or a number.
                this.PointInputer.InputSystem.DynamicInput.SetInputLengthLength();
                var step1Result = await this.PointInputer.Execute(step1Option.Options, false);

                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step1Result == null)
                {
                    this.Cancel();
                    // A null result ends the command through contine, which calls EndAction after
                    // Cancel.
                    goto contine;
                }
                // A picked point with no keyword starts the two-point distance. The second point
                // is taken at the next prompt.
                if (step1Result.ValueX != null&& step1Result.Option == null)
                {
                    basePoint = (Vector2)step1Result.ValueX;
                    break;
                }
                else if (step1Result.Option == null || step1Result.Option.ToUpper() == "T")
                {
                    // No point and no keyword, or T, go to object selection with the current
                    // distances. If both distances are 0, the offset goes through the side point.
                    goto ddd;
                }
                else if (step1Result.Option != null && step1Result.Option.ToUpper() == "E")
                {
                    goto p;
                }
                else if (step1Result.Option != null && step1Result.Option.ToUpper() == "L")
                {
                    goto aaa;
                }
                else
                {
                    // A typed distance seeds the base and both sides; 5 offsets 5 units on
                    // whichever side is picked.
                    if (Double.TryParse(step1Result.Option, out number))
                    {
                        offsetLength = number;
                        offsetInitialLength = number;
                        offsetMLengthCount1 = number;
                        offsetMLengthCount2 = number;

                        goto ddd;
                    }
                    else
                        PointInputer.WriteInfo("需要数值距离、两点或选项关键字", "", "");
                }
            }
            while (true)
            {
                var step2Option = offSetMethod.Steps[1];
                this.PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                var step2Result = await this.PointInputer.Execute(step2Option.Options, false);
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step2Result == null)
                {
                    this.Cancel();
                    goto contine;
                }
                if (step2Result.ValueX != null)
                {
                    endPoint = (Vector2)step2Result.ValueX;
                    // Two-point distance: points (0,0) and (0,8) give 8 for the base and both
                    // sides.
                    var length = Vector2.Distance(basePoint, endPoint);
                    offsetLength = length;
                    offsetInitialLength = length;
                    offsetMLengthCount1 = length;
                    offsetMLengthCount2 = length;
                    goto ddd;
                }
                else
                {                
                    if (step2Result.Option == null || step2Result.Option.ToUpper() == "T")
                    {
                        goto ddd;
                    }
                    else if (step2Result.Option != null && step2Result.Option.ToUpper() == "E")
                    {
                        goto p;
                    }
                    else if (step2Result.Option != null && step2Result.Option.ToUpper() == "L")
                    {
                        goto aaa;
                    }
                        else
                    {
                        if (Double.TryParse(step2Result.Option, out number))
                        {
                            basePoint=null;
                            offsetLength = number;
                            offsetInitialLength = number;
                            offsetMLengthCount1 = number;
                            offsetMLengthCount2 = number;
                            goto ddd;
                        }
                        else
                            PointInputer.WriteInfo("需要数值距离、两点或选项关键字", "", "");
                    }
                }
            }
            // Layer prompt: empty input, a comma, C or S return to the distance prompt, and other
            // text asks again. The choice is not stored.
            aaa:
            while (true)
            {
                var step6Option = offSetMethod.Steps[6];
                var step6Result =await this.CmdTextInputer.Execute(step6Option.Options);
                if (CmdTextInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step6Result == null)
                {
                    this.Cancel();
                    goto contine;
                }
                if (step6Result.ValueX.ToString() == ""|| step6Result.ValueX.ToString() == ","|| (step6Result.ValueX != null && step6Result.ValueX.ToUpper() == "C")|| (step6Result.ValueX != null && step6Result.ValueX.ToUpper() == "S"))
                {
                    goto start;
                }
                PointInputer.WriteInfo("无效的选项关键字。", "", "");
            }
        // Object selection. A single element left in the list is used directly. After the first
        // completed offset the list is cleared, so later rounds prompt.
        ddd:
            if (selectedElements.Count==1)
            {
                selectedElement = selectedElements.First();
            }
            else
            {
                var step3Option = offSetMethod.Steps[2];
                this.ElementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                var step3Result =await this.ElementInputerOnce.Execute(step3Option.Options);
                if (ElementInputerOnce.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step3Result == null)
                {
                    this.Cancel();
                    goto contine;
                }
                // A typed point comes with its text as the option; what it picks is the object.
                if (step3Result.Option != null && step3Result.ValueX == null)
                {
                    if (step3Result.Option.ToUpper() == "E")
                    {
                        Cancel();
                        return;
                    }
                    else if (step3Result.Option.ToUpper() == "U")
                    {
                        // Undo restores both side distances to the base distance and asks for an
                        // object again.
                        offsetMLengthCount1= offsetInitialLength;
                        offsetMLengthCount2= offsetInitialLength;
                        PointInputer.WriteInfo("命令已全部放弃。", "", "");
                        goto ddd;
                    }
                    else
                    {
                        PointInputer.WriteInfo("无效的选项关键字。", "", "");
                        goto ddd;
                    }
                    
                }
                else
                {
                    if(step3Result.ValueX == null)
                    {
                        goto ddd;
                    }
                    else
                    {
                        selectedElement=(LcElement)step3Result.ValueX;
                        // The source stays as picked; the clone is the working copy for the
                        // offset.
                        offSetLcElement = selectedElement.Clone();
                    }
                }

            }
        
        // Side prompt. A picked point, or a point in Extent, becomes the side point and leads to a
        // single offset. E exits, M enters multiple mode, U undoes, and a number sets both side
        // distances for this offset.
        goneg:
            while (true)
            {
                var step4Option = offSetMethod.Steps[3];
                this.PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                var step4Result =await this.PointInputer.Execute(step4Option.Options, false);
                if (PointInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (step4Result == null)
                {
                    this.Cancel();
                    goto contine;
                }
                // A typed point comes with its text as the option; it is the side point.
                if (step4Result.Option != null && step4Result.ValueX == null)
                {
                    if (step4Result.Option.ToUpper() == "E")
                    {
                        Cancel();
                        return;
                    }
                    else if (step4Result.Option.ToUpper() == "M")
                    {
                        goto mmm;
                    }
                    else if (step4Result.Option.ToUpper() == "U")
                    {
                        offsetMLengthCount1 = offsetInitialLength;
                        offsetMLengthCount2 = offsetInitialLength;
                        PointInputer.WriteInfo("命令已全部放弃。", "", "");
                        selectedElement = null;
                        goto ddd;
                    }
                    else
                    {
                        if (Double.TryParse(step4Result.Option, out number))
                        {
                            // After a typed distance the code falls through; with no Extent, the
                            // previous side point is reused.
                            offsetMLengthCount1 = number;
                            offsetMLengthCount2 = number;
                        }
                        else
                        {
                            PointInputer.WriteInfo("无效的选项关键字。", "", "");
                            continue;
                        }
                    }

                }
                if (step4Result.ValueX != null)
                {
                    offSetOptionPoint=(Vector2)step4Result.ValueX;                       
                    goto bbb;
                }
                else
                {
                    if (step4Result.Extent != null)
                    {
                        offSetOptionPoint=(Vector2)step4Result.Extent;
                    }
                    goto bbb;
                }

            }
        // Delete-after prompt: empty input or a comma keeps the flag, Y and N set it, and then the
        // distance prompt runs again. Other text repeats this prompt.
        p:
            var step5Option = offSetMethod.Steps[4];
            var step5Result = await this.CmdTextInputer.Execute(step5Option.Options);
            if (CmdTextInputer.isCancelled)
            {
                this.Cancel();
                return;
            }
            if (step5Result == null)
            {
                this.Cancel();
                goto contine;
            }
            if (step5Result.ValueX.ToString() == "" || step5Result.ValueX.ToString() == ",")
            {
                goto start;
            }
            else if (step5Result.ValueX != null && step5Result.ValueX.ToUpper() == "Y")
            {
                OffsetAfterDelete = true;
                goto start;
            }
            else if (step5Result.ValueX != null && step5Result.ValueX.ToUpper() == "N")
            {
                OffsetAfterDelete = false;
                goto start;
            }
            else
            {
                PointInputer.WriteInfo("无效的选项关键字。", "", "");
            }

            goto p;
        // Multiple mode. Each picked side point offsets a fresh clone and inserts it. The side
        // distance just used then grows by the base distance, so with a base of 5, three picks on
        // one side land at 5, 10 and 15. Exit, cancel and undo first remove the source when
        // delete-after is on. Any other keyword finishes with a single offset.
        mmm:
            while (true)
            {
                var step7Option = offSetMethod.Steps[5];
                var step7Result =await this.PointInputer.Execute(step7Option.Options, false);
                if (PointInputer.isCancelled)
                {
                    if (OffsetAfterDelete)
                    {
                        vportRt.ActiveElementSet.RemoveElement(selectedElement);
                    }

                    this.Cancel();
                    return;
                }
                if (step7Result == null)
                {
                    if (OffsetAfterDelete)
                    {
                        vportRt.ActiveElementSet.RemoveElement(selectedElement);
                    }

                    this.Cancel();
                    goto contine;
                }
                if (step7Result.Option != null)
                {
                    if (step7Result.Option.ToUpper() == "E")
                    {
                        if (OffsetAfterDelete)
                        {
                            vportRt.ActiveElementSet.RemoveElement(selectedElement);
                        }

                        Cancel();
                        return;
                    }
                    else if (step7Result.Option.ToUpper() == "U")
                    {
                        offsetMLengthCount1 = offsetInitialLength;
                        offsetMLengthCount2 = offsetInitialLength;
                        PointInputer.WriteInfo("命令已全部放弃。", "", "");
                        if (OffsetAfterDelete)
                        {
                            vportRt.ActiveElementSet.RemoveElement(selectedElement);
                        }

                        selectedElement = null;
                        goto ddd;

                    }
                    else
                    {
                        goto bbb;
                    }

                }
                else
                {
                    if (step7Result.ValueX != null)
                    {
                        offSetOptionPoint = (Vector2)step7Result.ValueX;
                        var res=OffSetFinalExecute();
                        if (!res)
                        {
                            PointInputer.WriteInfo("无法偏移该对象。", "", "");
                        }
                        else
                        {
                            // OffSetFinalExecute adds polylines itself, so only other types are
                            // inserted here.
                            if (offSetLcElement is not LcPolyLine)
                                vportRt.ActiveElementSet.InsertElement(offSetLcElement);
                            OffSetDirectionJudgement();
                            // The next copy starts from an unchanged clone of the source, so only
                            // the grown side distance moves it farther out.
                            offSetLcElement = selectedElement.Clone();
                        }
                    }
                    else
                    {
                        PointInputer.WriteInfo("无效的选项关键字。", "", "");
                        goto p;
                    }
                   

                }

            }

        // Single offset on a fresh clone. If the type or geometry cannot be offset, the side
        // prompt is shown again.
        bbb:
            offSetLcElement = selectedElement.Clone();
            var rt=OffSetFinalExecute();
            if (!rt)
            {
                PointInputer.WriteInfo("无法偏移该对象。", "", "");
                goto goneg;
            }
            if (offSetLcElement is not LcPolyLine)
            {
                offSetLcElement.Initilize(docRt.Document);

                vportRt.ActiveElementSet.InsertElement(offSetLcElement);
            }
            if (OffsetAfterDelete)
            {
                vportRt.ActiveElementSet.RemoveElement(selectedElement);
            }
         
            // The side distances go back to the base, so the next object starts at the original
            // distance.
            offsetMLengthCount1 = offsetInitialLength;
            offsetMLengthCount2 = offsetInitialLength;
            offSetLcElement?.OnTransformAfter();
            foreach (var ele in selectedElements)
            {
                ele.OnBatchInsertAfter();
            }
            selectedElement = null;
            selectedElements.Clear();
            goto ddd;

        contine:
            this.EndAction();
        }
        /// <summary>
        /// Applies the offset to offSetLcElement at offSetOptionPoint. A polyline goes to OffsetApi
        /// with a direction made from the side point's position vector, normalised and scaled by
        /// the side-1 distance. Each resulting polyline is added to the element set and the clone
        /// is removed from it; false means there was no result. Other types go to
        /// OffSetElementExecute.
        /// </summary>
        public bool OffSetFinalExecute()
        {
            if(offSetLcElement is LcPolyLine)
            {
                var plOptionPoint= offSetOptionPoint;
                var plDirectionAciton = plOptionPoint.Clone().Normalize() * offsetMLengthCount1;
                var polyline2ds = OffsetApi.makeOffsetPolylineSet(((LcCurve2d)offSetLcElement).Curve as Polyline2d, plOptionPoint, plDirectionAciton);
                if (polyline2ds.Count>0)
                {
                    foreach (var p in polyline2ds)
                    {
                        vportRt.ActiveElementSet.AddPolyline(p.Curve2ds, p.IsClosed);
                    }
                    vportRt.ActiveElementSet.RemoveElement(offSetLcElement);
                    return true;
                }
                return false;
            }              
            else return OffSetElementExecute(offSetLcElement);

        }

        /// <summary>
        /// Changes the given element in place and reports whether it could. Lines and construction
        /// lines move along the perpendicular, circles and arcs change radius, and ellipses change
        /// both radii. Groups and direct components run their own Offset. It returns false for a
        /// non-positive circle or arc radius or an unsupported type.
        /// </summary>
        public bool OffSetElementExecute( LcElement lcElement)
        {
            if (lcElement is LcLine)
            {
                LcLine line = lcElement as LcLine;
                // Foot of the perpendicular from the side point onto the line through Start and
                // End.
                Vector2 footOfPerpendicular = Line2d.FindFoot(line.Start, line.End, offSetOptionPoint);//计算垂足
                //计算垂足与偏移判断点组成的向量是否与该线的延长线同向
                var directionAciton = (offSetOptionPoint - footOfPerpendicular).Normalize();
                Vector2 endPoint=null;
                // The side is chosen by the X sign of the unit normal toward the side point. For a
                // horizontal line that X is 0, so both of its sides use the side-2 distance.
                if (directionAciton.X>0)
                {
                    // With a non-zero distance, the target is the foot pushed that distance toward
                    // the side point; a foot at (0,0), a side point at (3,0) and a distance of 2
                    // give (2,0). With a zero distance, the line goes through the side point.
                    endPoint = offsetMLengthCount1!=0 ? footOfPerpendicular + (offSetOptionPoint - footOfPerpendicular).Normalize() * offsetMLengthCount1 : offSetOptionPoint;
                }
                else
                {
                    endPoint = offsetMLengthCount2 != 0 ? footOfPerpendicular + (offSetOptionPoint - footOfPerpendicular).Normalize() * offsetMLengthCount2 : offSetOptionPoint;
                }                    
                // The translation from foot to target moves the whole line parallel to itself.
                line.Move(footOfPerpendicular, endPoint);//平移元素
                line.OnTransformAfter();
                return true;
            }
            else if (lcElement is LcXLine)
            {
                LcXLine xline = lcElement as LcXLine;
                Vector2 footOfPerpendicular = Line2d.FindFoot(xline.StartPoint, xline.StartPoint+xline.Direction, offSetOptionPoint);//计算垂足
                //计算垂足与偏移判断点组成的向量是否与该线的延长线同向
                var directionAciton = (offSetOptionPoint - footOfPerpendicular).Normalize();
                Vector2 endPoint = null;
                if (directionAciton.X > 0)
                {
                    endPoint = offsetMLengthCount1 != 0 ? footOfPerpendicular + (offSetOptionPoint - footOfPerpendicular).Normalize() * offsetMLengthCount1 : offSetOptionPoint;
                }
                else
                {
                    endPoint = offsetMLengthCount2 != 0 ? footOfPerpendicular + (offSetOptionPoint - footOfPerpendicular).Normalize() * offsetMLengthCount2 : offSetOptionPoint;
                }
                xline.Move(footOfPerpendicular, endPoint);//平移元素
                xline.OnTransformAfter();
                return true;
            }
            else if (lcElement is LcCircle)
            {
                LcCircle circle = lcElement as LcCircle;
                double offsetRadius =0;
                // Inside the circle the radius shrinks by the side-2 distance; outside it grows by
                // the side-1 distance. A zero distance puts the side point on the new circle.
                // Radius 10 with 3 outside gives 13; inside with 12 gives -2, which returns false.
                if(Vector2.Distance(offSetOptionPoint, circle.Center) < circle.Radius)
                {
                    offsetRadius = offsetMLengthCount2 != 0 ? circle.Radius - offsetMLengthCount2 : Vector2.Distance(offSetOptionPoint, circle.Center); 

                }
                else
                {
                    offsetRadius = offsetMLengthCount1 != 0 ? circle.Radius + offsetMLengthCount1 : Vector2.Distance(offSetOptionPoint, circle.Center); 

                }
                if (offsetRadius <= 0)
                    return false;
                circle.SetProps((LcCircle.PN_Radius, offsetRadius));//偏移元素
               
                return true;
            }
            else if (lcElement is LcArc)
            {
                var arc = lcElement as LcArc;
                var raidus = arc.Radius;
                double offsetRadius = 0;
                // Same radius rule as the circle.
                if (Vector2.Distance(offSetOptionPoint, arc.Center) < arc.Radius)
                {
                    offsetRadius = offsetMLengthCount2 != 0 ? arc.Radius - offsetMLengthCount2 : Vector2.Distance(offSetOptionPoint, arc.Center);
                }
                else
                {
                    offsetRadius = offsetMLengthCount1 != 0 ? arc.Radius + offsetMLengthCount1 : Vector2.Distance(offSetOptionPoint, arc.Center);
                }
                if (offsetRadius <= 0)
                    return false;
                // The radius is written through SetProps with the numeric key shown, then the
                // bounding box is recomputed.
                arc.SetProps((10131, offsetRadius));//偏移元素
                arc.ResetBoundingBox();
                return true;
            }
            else if(lcElement is LcEllipse)
            {
                var ellipse = lcElement as LcEllipse;
                // Point on the ellipse nearest the side point. Its distance is used when the side
                // distance is 0.
                var originPoint= Ellipse2d.Perpendicular(offSetOptionPoint, ellipse.Ellipse);
                if (ellipse.Ellipse.ContainPoint(offSetOptionPoint))
                {
                    // Both radii move by the same amount, measured from the picked source's radii;
                    // radii of 10 and 6 with a side-2 distance of 2 become 8 and 4.
                    ellipse.RadiusX = offsetMLengthCount2 != 0 ? (selectedElement as LcEllipse).RadiusX - offsetMLengthCount2 : (selectedElement as LcEllipse).RadiusX - Vector2.Distance(offSetOptionPoint, originPoint);
                    ellipse.RadiusY = offsetMLengthCount2 != 0 ? (selectedElement as LcEllipse).RadiusY - offsetMLengthCount2 : (selectedElement as LcEllipse).RadiusY - Vector2.Distance(offSetOptionPoint, originPoint);
                }
                else
                {
                    ellipse.RadiusX = offsetMLengthCount1 != 0 ? (selectedElement as LcEllipse).RadiusX + offsetMLengthCount1 : (selectedElement as LcEllipse).RadiusX + Vector2.Distance(offSetOptionPoint, originPoint);
                    ellipse.RadiusY = offsetMLengthCount1 != 0 ? (selectedElement as LcEllipse).RadiusY + offsetMLengthCount1 : (selectedElement as LcEllipse).RadiusY + Vector2.Distance(offSetOptionPoint, originPoint);
                  
                }               
                return true;
            }else if(lcElement is DirectComponent)
            {
                // Groups and direct components get a direction along X scaled by the side-1
                // distance, and their own Offset works from the side point.
                var plDirectionAciton = Vector2.UnitX*offsetMLengthCount1;
                var directComponent= lcElement as DirectComponent;
                directComponent.Offset(offSetOptionPoint, plDirectionAciton);
                return true;
            }else if(lcElement is LcGroup)
            {
                var plDirectionAciton = Vector2.UnitX * offsetMLengthCount1;
                var lcGroup=lcElement as LcGroup;
                lcGroup.Offset(offSetOptionPoint, plDirectionAciton);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Offsets one polyline segment in place. A line moves from its midpoint along the
        /// direction a copy's Start takes after Rotate about the midpoint by dotResult, using side
        /// 1 or side 2 by that direction's X sign. An arc is scaled about its centre: the cross
        /// product of its chord and start-to-mid vectors gives its bulge side. If that side matches
        /// isleft the radius grows by side 1, otherwise it shrinks by side 2. Radius 4 shrinking by
        /// 5 gives -1, which sets the error flag and leaves the arc unchanged.
        /// </summary>
        public (Curve2d Curve2d,bool offsetError)  OffSetLcPolyLineExecute( Curve2d curve2d,double dotResult,bool isleft)
        {
            var isError = false;
            if (curve2d is Line2d)
            {
                var line2d = curve2d as Line2d;
                var line2dDirection = ((line2d.Clone().Rotate(line2d.Mid, dotResult) as Line2d).Start -line2d.Mid).Normalize();
                Vector2 endPoint=null;
                if (line2dDirection.X > 0)
                {
                    endPoint = offsetMLengthCount1 != 0 ? line2d.Mid+line2dDirection*offsetMLengthCount1 : line2d.Mid + line2dDirection * offsetMLengthCount1;
                }
                else
                {
                    endPoint = offsetMLengthCount2 != 0 ? line2d.Mid + line2dDirection * offsetMLengthCount2 : line2d.Mid + line2dDirection * offsetMLengthCount2;
                }
                line2d.Move(line2d.Mid, endPoint);//平移元素
            }
            else if (curve2d is Arc2d)
            {
                var arc2d = curve2d as Arc2d;
                var vs = arc2d.Endp - arc2d.Startp;
                var vu = arc2d.Midp - arc2d.Startp;
                var linecp = vs.Cross(vu);
                var left = false;
                if (linecp > 0)
                {
                    left = true;
                }
                var offsetleft = (left == isleft);
                var finalOffsetlength = offsetleft ? offsetMLengthCount1 : offsetMLengthCount2;
                var rt = arc2d.Radius + (offsetleft ? finalOffsetlength : -finalOffsetlength);
                if (rt <= 0)
                {
                    isError = true;
                }
                else
                {
                    var scale = rt / arc2d.Radius;
                    arc2d.Scale(arc2d.Center, scale);//偏移元素
                }              
            }
            return (curve2d, isError);
        }

        /// <summary>
        /// Linear scan for the segment closest to the point. Ties keep the first segment found.
        /// Segments other than lines and arcs keep the maximum distance and cannot be chosen, and
        /// an empty polyline gives null.
        /// </summary>
        public Curve2d FindNearestElementToPoint(LcPolyLine polyline, Vector2 clickPoint)
        {
            Curve2d nearestElement = null;
            double minDistance = double.MaxValue;

            foreach (var element in polyline.Curve2ds)
            {
                double distance=double.MaxValue;
                if (element is Line2d line2d)
                {
                    distance=line2d.DistanceTo(clickPoint);
                }
                else if(element is Arc2d arc2d)
                {
                    distance = Arc2d.PointToArcDistance(arc2d, clickPoint);
                }
                if (distance < minDistance)
                {
                    minDistance = distance;
                    nearestElement = element;
                }
            }
            return nearestElement;
           
        }
        #endregion

        #region 绘制
        /// <summary>
        /// Draws each selected element through its ElementAction with no offset. selectedElements
        /// must be set before this runs.
        /// </summary>
        public void DrawCache(LcCanvas2d canvas)
        {
            
            foreach (LcElement ele in selectedElements)
            {
                object rtData = ele.RtAction;
                (rtData as ElementAction).Draw(canvas, ele, Vector2.Zero);
            }
        }
        /// <summary>
        /// Reads the live cursor from the point inputer and passes it to the preview for the
        /// current command. The returned matrix is the preview transform for the selection; null
        /// means no transformed preview. Offset draws its own preview and returns null.
        /// </summary>
        public virtual Matrix3 DrawTrans(LcCanvas2d canvas)
        {
            Vector2 mousePoint = PointInputer?.InputP;
            switch (CurrentTransform)
            {
                case "SCALE":
                    return DrawScale(canvas, mousePoint);
                case "ROTATE":
                    return DrawRotate(canvas, mousePoint);
                case "MIRROR":
                    return DrawMirror(canvas, mousePoint);
                case "MOVE":
                    return DrawMove(canvas, mousePoint);
                case "OFFSET":
                    DrawOffSet(canvas, mousePoint);
                    return null;
                default:
                    return null;
            }

        }
        public Matrix3 DrawScale(LcCanvas2d canvas, Vector2 mp)
        {
            if (selectedElements == null)
                return null;
            if (basePoint == null)
                return null;
            if (selectedElements.Count == 0)
                return null;

            // While reference points are being picked, only the orange line from the pending
            // reference base to the cursor is drawn.
            if (referDrawLine1)
            {
                canvas.DrawLine(Constants.AuxOrangePaint, referBasePoint, mp);
            }
            else if (referPDrawLine)
            {
                canvas.DrawLine(Constants.AuxOrangePaint, referPBasePoint, mp);
            }
            else if (!referDrawLine2)
            {
                Box2 selBox = null;
                foreach (LcElement ele in selectedElements)
                {
                    if (selBox == null)
                        selBox = ele.BoundingBox.Clone();
                    else
                        selBox.Union(ele.BoundingBox);
                }
                Matrix3 mat = new Matrix3();
                // For a plain scale, the label shows the factor for the cursor or the typed
                // factor; a distance of 15 with a selection 20 wide shows "1.50".
                if (scaleReferLength == 0)
                {
                    ElementAction.CurrentEditValue= (Vector2.Distance(basePoint, mp) / (selBox.Width / 2)).ToString("0.00");
                }
                else
                {
                    ElementAction.CurrentEditValue = scaleReferLength.ToString("0.00");
                }
                
                canvas.DrawLine(Constants.AuxOrangePaint, basePoint, mp);
            }
            // A matrix is returned once no reference pick is pending. With referScale it is built
            // from the cursor and referLength; otherwise from the cursor and the selection box.
            if (!referDraw)
            {
                Box2 selBox = null;
                foreach (LcElement ele in selectedElements)
                {
                    if (selBox == null)
                        selBox = ele.BoundingBox.Clone();
                    else
                        selBox.Union(ele.BoundingBox);
                }
                Matrix3 mat1;
                {
                    mat1 = Matrix3.GetScale(basePoint, mp, selBox); //缩放矩阵
                    if (referScale)
                    {
                        canvas.DrawLine(Constants.AuxOrangePaint, basePoint, mp);
                        mat1 = Matrix3.GetScale(basePoint, mp, referLength);
                        return mat1;
                    }
                    
                    canvas.DrawLine(Constants.AuxOrangePaint, basePoint, mp);
                    return mat1;
                }
            }
            return null;
        }

        /// <summary>
        /// Translation from basePoint to the cursor, with a rubber-band line along it.
        /// </summary>
        public Matrix3 DrawMove(LcCanvas2d canvas, Vector2 mp)
        {
            if (selectedElements == null)
                return null;
            if (basePoint == null)
                return null;
            if (selectedElements.Count == 0)
                return null;
            Matrix3 mat = Matrix3.GetMove(basePoint, mp); 
            canvas.DrawLine(Constants.AuxOrangePaint, basePoint, mp);
            return mat;
        }

        public Matrix3 DrawRotate(LcCanvas2d canvas, Vector2 mp)
        {
            if (selectedElements == null)
                return null;
            if (basePoint == null)
                return null;
            if (selectedElements.Count == 0)
                return null;
            // Rotation about basePoint by the cursor direction plus referAngle, combined the same
            // way RotateTransform combines them.
            Matrix3 mat = Matrix3.RotateInRadian(Vector2.GetAngle(basePoint, mp)+referAngle,basePoint);
            if (referDrawLine1)
            {
                canvas.DrawLine(Constants.AuxOrangePaint, referBasePoint, mp);
            }
            else if (referPDrawLine)
            {
                canvas.DrawLine(Constants.AuxOrangePaint, referPBasePoint, mp);
            }
            else if (!referDrawLine2)
            {
                ElementAction.CurrentEditValue =BeforerRotateAngle.ToString("0.00");
                canvas.DrawLine(Constants.AuxOrangePaint, basePoint, mp);
            }
            // While reference points are pending no matrix is returned, so the selection is not
            // shown rotated.
            if (referDraw)
            {               
                return null;

            }
            return mat;
        }

        public Matrix3 DrawMirror(LcCanvas2d canvas, Vector2 mp)
        {
             if (selectedElements == null)
                return null;
            if (basePoint == null)
                return null;
            if (selectedElements.Count == 0)
                return null;
            // Mirror about the line from basePoint to the cursor. Once endPoint is set, the label
            // shows the current delete choice as Y or N.
            Matrix3 mat = Matrix3.GetMirror(basePoint, mp);
            if (endPoint != null)
            {
                ElementAction.CurrentEditValue = (IsMirrorDelsoure)?"Y":"N";
            }
            canvas.DrawLine(Constants.AuxOrangePaint, basePoint, mp);
            Vector2 vec = mp - basePoint;
           return mat;
        }

        /// <summary>
        /// Draws offset guides at the cursor. Lines, construction lines, circles and arcs get a
        /// distance guide. Ellipses also get a grey outline of the result, polylines get grey
        /// result outlines, and groups and components are drawn offset. With no object chosen and
        /// only the first distance point given, it draws the rubber band with length and angle
        /// guides; otherwise it clears the shared guides.
        /// </summary>
        public void DrawOffSet(LcCanvas2d canvas, Vector2 mp)
        {
            Matrix3 mat = new Matrix3();//矩阵
            //鼠标点作为判断偏移的点移动到右边或者左侧元素
            if (selectedElement != null)
            {
                LcElement prevElement = selectedElement;
                if (prevElement is LcLine)
                {
                    LcLine line = prevElement as LcLine;
                    Vector2 footOfPerpendicular = Line2d.FindFoot(line.Start, line.End, mp);//计算垂足
                    var directionAciton = (mp - footOfPerpendicular).Normalize();
                    Vector2 endPoint=null;
                    if (directionAciton.X > 0)
                    {
                        endPoint = offsetMLengthCount1 != 0 ? footOfPerpendicular + (mp - footOfPerpendicular).Normalize() * offsetMLengthCount1 : mp;
                        // If the foot lies on the segment within 0.001, the guide spans from the
                        // foot to the target. Otherwise it starts at the nearer end and runs the
                        // side distance along the normal.
                        if (line.Line.IsPointOn(footOfPerpendicular, 0.001))
                        {
                            // The guide's extension length is 60 divided by the viewport scale,
                            // which keeps it about the same size on screen; at scale 2 it is 30
                            // drawing units.
                            DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, footOfPerpendicular, endPoint);
                        }
                        else if (Vector2.Distance(mp, line.Start) < Vector2.Distance(mp, line.End))
                        {
                            DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, line.Start, line.Start + directionAciton * offsetMLengthCount1);
                        }
                        else
                        {
                            DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, line.End, line.End + directionAciton * offsetMLengthCount1);
                        }
                    }
                    else
                    {
                        endPoint = offsetMLengthCount2 != 0 ? footOfPerpendicular + (mp - footOfPerpendicular).Normalize() * offsetMLengthCount2 : mp;
                        if (line.Line.IsPointOn(footOfPerpendicular, 0.001))
                        {
                            DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, footOfPerpendicular, endPoint);
                        }
                        else if (Vector2.Distance(mp, line.Start) < Vector2.Distance(mp, line.End))
                        {
                            DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, line.Start, line.Start + directionAciton * offsetMLengthCount2);
                        }
                        else
                        {
                            DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, line.End, line.End + directionAciton * offsetMLengthCount2);
                        }
                    }
                    mat = Matrix3.GetMove(footOfPerpendicular, endPoint); //平移矩阵   
                    return;
                }
                else if (prevElement is LcXLine)
                {
                    LcXLine xLine = prevElement as LcXLine;
                    Vector2 footOfPerpendicular = Line2d.FindFoot(xLine.StartPoint, xLine.StartPoint + xLine.Direction, mp);//计算垂足
                    var directionAciton = (mp - footOfPerpendicular).Normalize();
                    Vector2 endPoint = null;
                    if (directionAciton.X > 0)
                    {
                        endPoint = offsetMLengthCount1 != 0 ? footOfPerpendicular + (mp - footOfPerpendicular).Normalize() * offsetMLengthCount1 : mp;
                    }
                    else
                    {
                        endPoint = offsetMLengthCount2 != 0 ? footOfPerpendicular + (mp - footOfPerpendicular).Normalize() * offsetMLengthCount2 : mp;
                    }
                    DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, footOfPerpendicular, endPoint);
                    mat = Matrix3.GetMove(footOfPerpendicular, endPoint); //平移矩阵   
                    return;
                }
                else if (prevElement is LcCircle)
                {
                    LcCircle circle = prevElement as LcCircle;
                    // Point where the line from the cursor to the centre meets the circle; the
                    // guide starts here.
                    Vector2 pointOfIntersection = Circle2d.GetCrossCircleLine(new Line2d(mp, circle.Center), circle.Center, circle.Radius);
                    Vector2 endPoint = null;
                    double offsetRadius = 0; 
                    if (Vector2.Distance(mp, circle.Center) < circle.Radius)
                    {
                        offsetRadius = offsetMLengthCount2 != 0 ? (selectedElement as LcCircle).Radius - offsetMLengthCount2 : Vector2.Distance(mp, circle.Center);
                        endPoint = pointOfIntersection + (mp - pointOfIntersection).Normalize() * offsetMLengthCount2;
                    }
                    else
                    {
                        offsetRadius = offsetMLengthCount1 != 0 ? (selectedElement as LcCircle).Radius + offsetMLengthCount1 : Vector2.Distance(mp, circle.Center);
                        endPoint = pointOfIntersection + (mp - pointOfIntersection).Normalize() * offsetMLengthCount1;

                    }
                    mat = Matrix3.GetScale(circle.Center, offsetRadius / circle.Radius); //缩放矩阵                    
                    // The guide ends at the cursor when either side distance is 0; otherwise it
                    // ends at the computed target.
                    DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, pointOfIntersection, offsetMLengthCount1==0||offsetMLengthCount2==0?mp: endPoint);
                    return;
                }
                else if (prevElement is LcArc)
                {
                    LcArc arc = prevElement as LcArc;
                    Vector2 pointOfIntersection = Circle2d.GetCrossCircleLine(new Line2d(mp, (selectedElement as LcArc).Center), (selectedElement as LcArc).Center, (selectedElement as LcArc).Radius);
                    Vector2 endPoint = null;
                    double offsetRadius = 0;
                    if (Vector2.Distance(mp, arc.Center) < arc.Radius)
                    {
                        offsetRadius = offsetMLengthCount2 != 0 ? (selectedElement as LcArc).Radius - offsetMLengthCount2 : Vector2.Distance(mp, arc.Center);
                        endPoint = pointOfIntersection + (mp - pointOfIntersection).Normalize() * offsetMLengthCount2;
                    }
                    else
                    {
                        offsetRadius = offsetMLengthCount1 != 0 ? (selectedElement as LcArc).Radius + offsetMLengthCount1 : Vector2.Distance(mp, arc.Center);
                        endPoint = pointOfIntersection + (mp - pointOfIntersection).Normalize() * offsetMLengthCount1;
                    }

                    mat = Matrix3.GetScale(arc.Center, offsetRadius / arc.Radius); //缩放矩阵 
                    DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, pointOfIntersection, offsetMLengthCount1 == 0 || offsetMLengthCount2 == 0 ? mp : endPoint);
                    return;
                }
                else if (prevElement is LcEllipse)
                {
                    var ellipse = prevElement as LcEllipse;
                    var originPoint = Ellipse2d.Perpendicular(mp, ellipse.Ellipse);
                  
                    Vector2 endPoint = null;
                    if (ellipse.Ellipse.ContainPoint(mp))
                    {
                        if (offsetMLengthCount2 != 0)
                        {

                            // The inner outline is drawn only when both radii exceed the distance,
                            // so its radii stay positive.
                            if (ellipse.Ellipse.RadiusX > offsetMLengthCount2 && ellipse.Ellipse.RadiusY > offsetMLengthCount2)
                            {
                                var minElePpse = ellipse.Ellipse.Clone() as Ellipse2d;
                                minElePpse.RadiusX=minElePpse.RadiusX - offsetMLengthCount2;
                                minElePpse.RadiusY=minElePpse.RadiusY - offsetMLengthCount2;
                                canvas.DrawCurve(Constants.AuxGrayPaint, minElePpse);
                            }
                            
                        }
                        endPoint = originPoint + (mp - originPoint).Normalize() * offsetMLengthCount2;
                    }
                    else
                    {
                        var offsetPpse = ellipse.Ellipse.Clone() as Ellipse2d;
                        if (offsetMLengthCount1 != 0)
                        {
                            offsetPpse.RadiusX = offsetPpse.RadiusX + offsetMLengthCount1;
                            offsetPpse.RadiusY = offsetPpse.RadiusY + offsetMLengthCount1;
                        }
                        canvas.DrawCurve(Constants.AuxGrayPaint, offsetPpse);
                        endPoint = originPoint + (mp - originPoint).Normalize() * offsetMLengthCount1;
                    }                   
                    // Here the guide ends at the cursor only when both side distances are 0.
                    DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, originPoint, offsetMLengthCount1==0&& offsetMLengthCount2 == 0? mp: endPoint);
                    return;
                }
                else if (prevElement is LcPolyLine)
                {
                    // Same direction convention as OffSetFinalExecute: the cursor's position
                    // vector, normalised, times the side-1 distance.
                    Vector2 dotDirectionAciton = mp.Clone().Normalize() * offsetMLengthCount1;
                    var moffsetPolylines = OffsetApi.makeOffsetPolylineSet((((LcPolyLine)prevElement).Curve) as Polyline2d, mp, dotDirectionAciton);
                    if (moffsetPolylines.Count>0)
                    {
                        foreach(var p in moffsetPolylines)
                        {
                            canvas.DrawCurve(Constants.AuxGrayPaint, p);
                        }
                    }
                }
                else if (prevElement is LcGroup)
                {
                       var plOptionPoint = mp;
                       var plDirectionAciton = plOptionPoint.Clone().Normalize() * offsetMLengthCount1;
                       // Group and component previews offset a clone, leaving the selected source
                       // unchanged.
                       var lcGroup = (prevElement as LcGroup).Clone() as LcGroup;
                       lcGroup.Offset(mp, plDirectionAciton);                  
                       (lcGroup.RtAction as ElementAction).Draw(canvas, lcGroup, mat);
                }
                else if (prevElement is DirectComponent)
                {
                    var plOptionPoint = mp;
                    var plDirectionAciton = plOptionPoint.Clone().Normalize() * offsetMLengthCount1;
                    var directComponent = (prevElement as DirectComponent).Clone() as DirectComponent;
                    directComponent.Offset(mp, plDirectionAciton);
                    (directComponent.RtAction as ElementAction).Draw(canvas, directComponent, mat);
                }
            }       
            else
            {
                //绘制一条延长到对点的线
                if (basePoint != null && endPoint == null)
                {
                    // Rubber band of the two-point distance, with its length and angle guides.
                    canvas.DrawLine(Constants.AuxOrangePaint, basePoint, mp);
                    DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, basePoint, mp);
                    DrawingGauxiliaryAngle(canvas, basePoint, mp);
                    return;
                }
                // The guides are cleared when there is neither an object nor a pending first
                // point.
                ElementAction.AuxiliaryLine2D = null;
                ElementAction.AuxiliaryArc2D = null;
            } 
        }

        public void StartAction(String excuteName)
        {
            // Stores the name for the base class, then runs the base StartAction.
            currExcuteName = excuteName;
            StartAction();
        }

        public override void EndAction()
        {         
            base.EndAction();
        }
        //创建辅助线
        public Line2d DrawingGauxiliaryLine(LcCanvas2d canvas, double length, Vector2 startpoint, Vector2 endpoint)
        {                  
            // Draws a dimension-style guide in UCS coordinates: extension lines of the given
            // length at both ends, perpendicular to the segment, joined by a line parallel to it.
            // It draws through the UCS-to-WCS matrix and keeps the joining line in
            // ElementAction.AuxiliaryLine2D in UCS coordinates.
            startpoint = vportRt.ConvertWcsToUcs(startpoint);
            endpoint=vportRt.ConvertWcsToUcs(endpoint);
            //连接startpoint，endpoint
            double distance = Vector2.Distance(startpoint, endpoint);//startpoint，endpoint的距离（三点共线）
            // Point on the horizontal ray from the start, used with PointLocation to choose which
            // side of the segment the extensions go on.
            Vector2 pointGauxi = new Vector2(startpoint.X + distance, startpoint.Y);//创建应该成三角形中的一点，且为startpoint的延长线
            //标注长度偏移向量创建
            Vector2 directionAciton = (endpoint - startpoint).Normalize();
            // endPoint1 starts length units from the start toward the end, and endPoint2 length
            // units from the end toward the start. The rotations below turn them onto the
            // perpendiculars.
            Vector2 endPoint1 = startpoint + (directionAciton * length);
            Vector2 directionAciton1 = (startpoint - endpoint).Normalize();
            Vector2 endPoint2 = endpoint + (directionAciton1 * length);
            //辅助线偏移效果
            if (Line2d.PointLocation(endpoint, startpoint, pointGauxi) == 1)
            {
                // When PointLocation returns 1 the tips turn by 270 about the start and 90 about
                // the end; otherwise the other way round. The opposite turns put both tips on the
                // same side of the segment.
                Matrix3 mat1 = Matrix3.Rotate(270, startpoint);
                Matrix3 mat2 = Matrix3.Rotate(90, endpoint);
                endPoint1 = mat1.MultiplyPoint(endPoint1);
                endPoint2 = mat2.MultiplyPoint(endPoint2);
            }
            else
            {
                Matrix3 mat1 = Matrix3.Rotate(90, startpoint);
                Matrix3 mat2=Matrix3.Rotate(270, endpoint);
                endPoint1 = mat1.MultiplyPoint(endPoint1);
                endPoint2 = mat2.MultiplyPoint(endPoint2);
            }
            var ucsToWcsMatrix= vportRt.UcsToWcsMatrix;
            canvas.DrawLine(Constants.AuxGrayPaint, startpoint, endPoint1, ucsToWcsMatrix);
            canvas.DrawLine(Constants.AuxGrayPaint, endpoint, endPoint2, ucsToWcsMatrix);
            canvas.DrawLine(Constants.AuxGrayPaint, endPoint1, endPoint2, ucsToWcsMatrix);
            ElementAction.AuxiliaryLine2D = new Line2d(endPoint1, endPoint2);
            return ElementAction.AuxiliaryLine2D;
        }
        //创建辅助角线
        public Arc2d DrawingGauxiliaryAngle(LcCanvas2d canvas, Vector2 startpoint, Vector2 endpoint)
        {        
            // Draws an angle guide in UCS: a horizontal line from the start, as long as the
            // segment, and an arc of that radius from 0 to the segment's angle. The arc is stored
            // as ElementAction.AuxiliaryArc2D.
            startpoint = vportRt.ConvertWcsToUcs(startpoint);
            endpoint = vportRt.ConvertWcsToUcs(endpoint);
            //连接startpoint，endpoint
            double distance = Vector2.Distance(endpoint, startpoint);//startpoint，endpoint的距离（三点共线）
            Vector2 pointGauxi = new Vector2(startpoint.X + distance, startpoint.Y);//创建应该成三角形中的一点，且为startpoint的延长线
            var wcsToUcsMatrix = vportRt.UcsToWcsMatrix;
            canvas.DrawLine(Constants.AuxGrayPaint, startpoint, pointGauxi, wcsToUcsMatrix);
            // Atan2 gives the angle in (-π, π]. Below the horizontal it is negative (straight down
            // gives -π/2), and then the arc is drawn with the other direction flag and its points
            // in reverse order.
            double startAngle = Math.Atan2(endpoint.Y - startpoint.Y, endpoint.X - startpoint.X);
            if (startAngle < 0)
            {               
                canvas.DrawArc(Constants.AuxGrayPaint, startpoint, distance, 0, startAngle, true, wcsToUcsMatrix);
                ElementAction.AuxiliaryArc2D = Arc2d.CreatePCE( endpoint ,startpoint, pointGauxi );
            }
            else
            {               
                canvas.DrawArc(Constants.AuxGrayPaint, startpoint, distance, 0, startAngle, false, wcsToUcsMatrix);
                ElementAction.AuxiliaryArc2D = Arc2d.CreatePCE(pointGauxi, startpoint, endpoint);
            }
            return ElementAction.AuxiliaryArc2D;
        }
        #endregion

        /// <summary>
        /// Adds the base distance to the side just used, which sets the next multiple-mode copy one
        /// step farther out. Lines, circles and ellipses test against the selected source;
        /// polylines test against the working clone.
        /// </summary>
        public void OffSetDirectionJudgement()
        {
            // Uses the same side tests as OffSetElementExecute and DrawOffSet, so the counter that
            // grows is the one the next copy on that side reads.
            if (selectedElement is LcLine)
            {
                var line = selectedElement as LcLine;
                var footOfPerpendicular= Line2d.FindFoot(line.Start,line.End,offSetOptionPoint);
                if ((offSetOptionPoint - footOfPerpendicular).Normalize().X>0)
                {
                    offsetMLengthCount1 += offsetInitialLength;
                }
                else
                {
                    offsetMLengthCount2 += offsetInitialLength;
                }
            }else if (selectedElement is LcXLine)
            {               
                var line = selectedElement as LcXLine;
                var footOfPerpendicular = Line2d.FindFoot(line.StartPoint, line.StartPoint + line.Direction, offSetOptionPoint);
                if ((offSetOptionPoint - footOfPerpendicular).Normalize().X > 0)
                {
                    offsetMLengthCount1 += offsetInitialLength;
                }
                else
                {
                    offsetMLengthCount2 += offsetInitialLength;
                }
            }else if (selectedElement is LcCircle)
            {                
                var prevElement = selectedElement as LcCircle;
                if (Vector2.Distance(offSetOptionPoint, prevElement.Center) < prevElement.Radius)
                {
                    offsetMLengthCount2 += offsetInitialLength;                 
                }
                else
                {
                    offsetMLengthCount1 += offsetInitialLength;
                }
            }
            else if (selectedElement is LcArc)
            {
                var prevElement = selectedElement as LcArc;
                if (Vector2.Distance(offSetOptionPoint, prevElement.Center) < prevElement.Radius)
                {
                    offsetMLengthCount2 += offsetInitialLength;
                }
                else
                {
                    offsetMLengthCount1 += offsetInitialLength;
                }
            }
            else if (selectedElement is LcEllipse)
            {
                var ellipse = selectedElement as LcEllipse;
                if (ellipse.Ellipse.ContainPoint(offSetOptionPoint))
                {                   
                    offsetMLengthCount2 += offsetInitialLength;
                }
                else
                {
                    offsetMLengthCount1 += offsetInitialLength;
                }
            }
            else if (offSetLcElement is LcPolyLine)
            {
                // The side comes from the clone's segment nearest the side point. Line segments
                // use the normal's X sign; arc segments test inside or outside the arc's circle.
                var polyLine = offSetLcElement as LcPolyLine;
                var findCurve2d = FindNearestElementToPoint(polyLine, offSetOptionPoint);
                if (findCurve2d is Line2d)
                {
                    var findLine = findCurve2d as Line2d;
                    var footOfPerpendicular = Line2d.FindFoot(findLine.Start, findLine.End, offSetOptionPoint);
                    if ((offSetOptionPoint - footOfPerpendicular).Normalize().X > 0)
                    {
                        offsetMLengthCount1 += offsetInitialLength;
                    }
                    else
                    {
                        offsetMLengthCount2 += offsetInitialLength;
                    }
                }
                else if (findCurve2d is Arc2d)
                {
                    var findArc = findCurve2d as Arc2d;
                    if (Vector2.Distance(offSetOptionPoint, findArc.Center) < findArc.Radius)
                    {
                        offsetMLengthCount2 += offsetInitialLength;
                    }
                    else
                    {
                        offsetMLengthCount1 += offsetInitialLength;
                    }
                }
            }
        }
    }
}
