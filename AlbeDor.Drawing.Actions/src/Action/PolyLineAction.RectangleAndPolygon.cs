/*
 * Builds closed polylines from interactive prompts: a general closed polyline, a rectangle and a
 * regular polygon. Each command saves the viewport's orthogonal mode and turns it off while points
 * are picked. It restores the mode on every exit path shown, including cancel. Points come through
 * PointInputer and typed values through CmdTextInputer. Prompts are taken from fixed step indices
 * of CreateMethods[1] for the rectangle and CreateMethods[2] for the polygon. The geometry is
 * collected in the shared Segments field and passed to CreateRectang or CreatePolygon. Those add
 * it to the active element set and store it in CurrentPoly, which OtherActionCreating and
 * OtherActionCreatingRect read as their result.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlbeDor.Drawing.Actions.Action
{
    public partial class PolyLineAction: Curve2dAction
    {
        #region 方法
        #region 多段线命令

        /// <summary>
        /// Runs the general polyline prompt through CreatePoly and, when isClosed is true, closes
        /// what was drawn. It returns true only if CurrentPoly ends up holding at least one segment
        /// and, when closing, the closing step accepted it. firstPoint, startPoint and secondPoint
        /// are cleared both before and after CreatePoly, so no picked point from this run stays in
        /// those fields.
        /// </summary>
        public async Task<bool> OtherActionCreating(bool isClosed = true)
        {
            // CurrentPoly is cleared first, so a non-null value after CreatePoly can only come
            // from this run.
            CurrentPoly = null;
            PolyLine = 1;
            firstPoint = null;
            startPoint = null;
            secondPoint = null;
            await CreatePoly();
            firstPoint = null;
            startPoint = null;
            secondPoint = null;
            // A missing or empty polyline counts as failure. With isClosed false, any non-empty
            // polyline is returned as drawn, without closing.
            if (CurrentPoly != null && CurrentPoly.Curve2ds.Count != 0)
            {
                if (isClosed == true)
                {
                    // IsClosed is set before the segment check, so a polyline rejected just below
                    // is marked closed before it is dropped.
                    CurrentPoly.IsClosed = isClosed;
                    // A lone straight segment is rejected. One arc on its own, or two or more
                    // segments of any kind, go through MakeClose.
                    if (CurrentPoly.Curve2ds.Count > 1 || (CurrentPoly.Curve2ds.Count == 1 && CurrentPoly.Curve2ds.Any(n => n is Arc2d)))
                    {
                        // MakeClose receives a new list made by ToList, and its result replaces
                        // Curve2ds entirely.
                        CurrentPoly.Curve2ds = Polyline2d.MakeClose(CurrentPoly.Curve2ds.ToList()).ToLcListCurve();
                        //为关闭线段补充线宽0
                        for (int i = CurrentPoly.LineWidths.Count; i < CurrentPoly.Curve2ds.Count; i++)
                        {
                            // Example: three width pairs and four curves after closing give one
                            // appended (0, 0) pair, so LineWidths and Curve2ds have the same count
                            // again.
                            CurrentPoly.LineWidths.Add((0, 0));
                        }

                        // The curve list has changed, so the bounding box is rebuilt from it.
                        CurrentPoly.ResetBoundingBox();
                    }
                    else
                    {
                        // The polyline that could not be closed is dropped, so callers reading
                        // CurrentPoly find nothing.
                        CurrentPoly = null;
                        return false;
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region 矩形命令
        /// <summary>
        /// Runs the rectangle prompt and reports whether a rectangle was added. If vportRt has no
        /// current action afterwards, StartCreating is called before returning.
        /// </summary>
        public async Task<bool> OtherActionCreatingRect(bool isClosed = true)
        {
            // Cleared first, so a non-null CurrentPoly afterwards means CreateRectang added a
            // rectangle during this call.
            CurrentPoly = null;
            await CreateRectPoly();
            if (vportRt.CurrentAction == null)
            {
                await StartCreating();
            }
            if (CurrentPoly != null)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Drives the rectangle prompt. The first corner comes from step 0. Step 7 then takes the
        /// opposite corner or one of three options: A, which collects Area; D, which collects
        /// Length and Width; or R, which sets Matrix3 and FMatrix3. It keeps asking until Segments
        /// holds a rectangle. Corners are converted to the user coordinate system before any Rect2d
        /// builder runs, and the resulting lines are converted back to world coordinates before
        /// CreateRectang adds them.
        /// </summary>
        public async Task CreateRectPoly()
        {
            // Orthogonal mode would snap the diagonal corner onto an axis, so it is switched off
            // for this command. It is restored from this saved value when the command ends.
            bool preIsOrthogonality = ViewportRuntime.IsOrthogonality;

            if (ViewportRuntime.IsOrthogonality)
            {
                ViewportRuntime.IsOrthogonality = false;
            }
            // Rectang is set to 1 for this command. Fresh inputers bound to docEditor are created
            // on each run, replacing any left from before.
            Rectang = 1;
            this.PointInputer = new PointInputer(docEditor);
            this.CmdTextInputer = new CmdTextInputer(docEditor);
            // CreateMethods[1] supplies every prompt below by fixed step index: 0 for the first
            // corner, 7 for the second corner, 8 to 11 for the area branch, 12 and 13 for the size
            // branch, and 14 for the R option.
            var createMethod = CreateMethods[1];
            // All rectangle segments are built as lines, so the segment type is fixed to Line for
            // this command.
            polyLineType = LcPolyLine.PlineSegmentType.Line;
            
            var pointstep = createMethod.Steps[0];
            _methodName = createMethod.Name;

                
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();//动态输入点坐标

                InputResult firstPointInput = await PointInputer.Execute(pointstep.Options, true);//输出第一个点坐标

                // A cancel or a null result ends the command through Cancel and restores
                // orthogonal mode. The same pattern follows every prompt below.
                if (PointInputer.isCancelled == true || firstPointInput == null)
                {
                    Cancel();
                    ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                    return;
                }

                // A picked or typed point becomes firstPoint. Otherwise the keyword in Option
                // decides what happens.
                if (firstPointInput.ValueX != null)
                {
                    firstPoint = (Vector2)firstPointInput.ValueX;
                }
                else if (firstPointInput.ValueX == null)
                {
                    if (PointInputer.isCancelled == true )
                    {
                        Cancel();
                        ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                        return;

                    }
                    // Option C returns without calling Cancel, only putting orthogonal mode back.
                    if (firstPointInput.Option.ToUpper() == "C")
                    {
                        ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                        return;
                    }
                    if (firstPointInput.Option.ToUpper() == "E" || firstPointInput.Option.ToUpper() == "F" || firstPointInput.Option.ToUpper() == "T"
                        || firstPointInput.Option.ToUpper() == "W")
                    {
                        ;
                    }
                    else if (firstPointInput.Option.ToUpper() != "C" || firstPointInput.Option.ToUpper() != "E" || firstPointInput.Option.ToUpper() != "F"
                    || firstPointInput.Option.ToUpper() != "T" || firstPointInput.Option.ToUpper() != "W")
                    {
                        // Any keyword other than E, F, T or W reaches this return and ends the
                        // command.
                        ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                        return;
                    }
                }
                
                // Repeats until the second input leaves a rectangle in Segments. An input that
                // only sets parameters goes round again to ask for the corner: the R option, D
                // when R is not 1, or an unknown keyword after its message.
                while (true)
                {
                    var secondS = createMethod.Steps[7];

                    PointInputer.InputSystem.DynamicInput.SetInputLengthLength();//输入长度

                    InputResult secondPointInput = await PointInputer.Execute(secondS.Options, false);
                    if (PointInputer.isCancelled == true || secondPointInput == null)
                    {
                        Cancel();
                        ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                        return;

                    }
                    // The first corner is converted to UCS on every pass, so all Rect2d builders
                    // below work in user coordinates.
                    fpUcs = vportRt.ConvertWcsToUcs(firstPoint);
                    // A point in ValueX or a value in Extent both count as the second corner.
                    // ValueX is used when both are set.
                    if (secondPointInput.ValueX != null || secondPointInput.Extent != null)
                    {
                        if (secondPointInput.ValueX != null)
                        {
                            secondPoint = (Vector2)secondPointInput.ValueX;
                        }
                        else if (secondPointInput.ValueX == null || secondPointInput.Extent != null)
                        {
                            secondPoint = (Vector2)secondPointInput.Extent;
                        }

                        Vector2 ucs = vportRt.ConvertWcsToUcs(secondPoint);
                        // When R is 1, the builder also takes Matrix3 and FMatrix3, which the R
                        // option below sets from firstPoint.
                        if (R == 1)
                        {
                            Segments = Rect2d.RTPRectang(fpUcs, ucs, Matrix3, FMatrix3).ToLcList();
                            break;
                        }
                        else
                        {
                            // isRecBySize is set by the D option when R is not 1. On the next
                            // pass, the picked corner goes with Width and Length to GetRecWidHei,
                            // and LWRectang builds from the returned sizes. The flag is then
                            // cleared, so a later rectangle is built from two corners again.
                            if (isRecBySize)
                            {
                                (double wid, double hei) = GetRecWidHei(fpUcs, ucs, Width, Length);
                                Segments = Rect2d.LWRectang(fpUcs, hei, wid).ToLcList();//将矩形结果赋给段
                                isRecBySize = false;
                            }
                            else
                            {
                                // Plain rectangle spanned by fpUcs and the picked corner, both in
                                // UCS.
                                Segments = Rect2d.TPRectang(fpUcs, ucs).ToLcList().ToLcList();//将矩形结果赋给段
                            }
                            break;
                        }
                    }
                    else if (secondPointInput.ValueX != null)
                    {
                        break;
                    }
                    else if (PointInputer.isCancelled == true)
                    {
                        Cancel();
                        ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                        return;                    
                    }
                    else if (secondPointInput.Option.ToUpper() == "A")
                    {
                        // Area branch: step 8 asks for the area, step 9 for the keyword L or W,
                        // then step 10 or 11 for that side. Text that does not parse repeats the
                        // same prompt after an error message.
                        while (true)
                        {
                            var areaStep = createMethod.Steps[8];

                            CmdTextInputer.InputText areaInput = await CmdTextInputer.Execute(areaStep.Options);
                            if (CmdTextInputer.isCancelled == true || areaInput == null)
                            {
                                Cancel();
                                ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                                return;
                            }

                            if (areaInput.ValueX != null)
                            {
                                // double.TryParse without a format argument reads the number in
                                // the current culture's format.
                                if (double.TryParse(areaInput.ValueX, out double newArea))//判断点坐标输入是否符合格式
                                {
                                    Area = newArea;
                                    
                                    while (true)
                                    {
                                        var secondAreaStep = createMethod.Steps[9];

                                        CmdTextInputer.InputText secondAreaInput = await CmdTextInputer.Execute(secondAreaStep.Options);
                                        if (CmdTextInputer.isCancelled == true || secondAreaInput == null)
                                        {
                                            Cancel();
                                            ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                                            return;
                                        }
                                        // The keyword is compared in upper case, so l and w work
                                        // too. A null ValueX matches neither keyword and gets the
                                        // error message.
                                        if (secondAreaInput.ValueX?.ToUpper() == "L")
                                        {
                                            while (true)
                                            {
                                                var lengthStep = createMethod.Steps[10];

                                                CmdTextInputer.InputText lengthInput = await CmdTextInputer.Execute(lengthStep.Options);
                                                if (CmdTextInputer.isCancelled == true || lengthInput == null)
                                                {
                                                    Cancel();
                                                    ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                                                    return;
                                                }
                                                if (lengthInput.ValueX != null)
                                                {
                                                    if (double.TryParse(lengthInput.ValueX, out double newLength))//判断点坐标输入是否符合格式
                                                    {
                                                        Length = newLength;
                                                        if (R == 1)
                                                        {
                                                            // With R at 1 the Matrix3 variant is used. In both
                                                            // cases Area and Length stay in their fields after
                                                            // the command ends.
                                                            Segments = Rect2d.RALRectang(fpUcs, Area, Length, Matrix3).ToLcList();
                                                        }
                                                        else
                                                        {
                                                            Segments = Rect2d.ALRectang(fpUcs, Area, Length).ToLcList();
                                                        }
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        PointInputer.WriteInfo("无效命令！");
                                                    }
                                                }
                                            }
                                            // This break leaves the L/W loop. The break after it
                                            // leaves the area loop, and the one after that leaves
                                            // the corner loop, so the rectangle is finished.
                                            break;
                                        }
                                        else if (secondAreaInput.ValueX?.ToUpper() == "W")
                                        {
                                            while (true)
                                            {
                                                var widthStep = createMethod.Steps[11];

                                                CmdTextInputer.InputText widthInput = await CmdTextInputer.Execute(widthStep.Options);
                                                if (CmdTextInputer.isCancelled == true || widthInput == null)
                                                {
                                                    Cancel();
                                                    ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                                                    return;
                                                }
                                                if (widthInput.ValueX != null)
                                                {
                                                    if (double.TryParse(widthInput.ValueX, out double newWedth))//判断点坐标输入是否符合格式
                                                    {
                                                        Width = newWedth;
                                                        if (R == 1)
                                                        {
                                                            Segments = Rect2d.RAWRectang(fpUcs, Area, Width, Matrix3).ToLcList();
                                                        }
                                                        else
                                                        {
                                                            Segments = Rect2d.AWRectang(fpUcs, Area, Width).ToLcList().ToLcList();
                                                        }
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        PointInputer.WriteInfo("无效命令！");
                                                    }
                                                }
                                            }
                                            break;
                                        }
                                        else
                                        {
                                            PointInputer.WriteInfo("无效命令！");
                                        }
                                    }
                                    break;
                                }
                                else if (PointInputer.isCancelled == true)
                                {
                                    Cancel();
                                    ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                                    return;
                                }
                                else
                                {
                                    PointInputer.WriteInfo("无效命令！");
                                }
                            }
                        }
                        break;
                    }
                    else if (secondPointInput.Option.ToUpper() == "D")
                    {
                        // Size branch: step 12 takes Length and step 13 takes Width. Each prompt
                        // repeats until its text parses as a number.
                        while (true)
                        {
                            var lengthStep = createMethod.Steps[12];

                            CmdTextInputer.InputText lengthInput = await CmdTextInputer.Execute(lengthStep.Options);
                            if (CmdTextInputer.isCancelled == true || lengthInput == null)
                            {
                                Cancel();
                                ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                                return;
                            }
                            if (lengthInput.ValueX != null)
                            {
                                if (double.TryParse(lengthInput.ValueX, out double newLength))//判断点坐标输入是否符合格式
                                {
                                    Length = newLength;

                                    while (true)
                                    {
                                        var widthStep = createMethod.Steps[13];

                                        CmdTextInputer.InputText widthInput = await CmdTextInputer.Execute(widthStep.Options);
                                        if (CmdTextInputer.isCancelled == true || widthInput == null)
                                        {
                                            Cancel();
                                            ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                                            return;
                                        }
                                        if (widthInput.ValueX != null)
                                        {
                                            if (double.TryParse(widthInput.ValueX, out double newWedth))//判断点坐标输入是否符合格式
                                            {
                                                Width = newWedth;
                                                if (R == 1)
                                                {
                                                    Segments = Rect2d.RLWRectang(fpUcs, Length, Width, Matrix3).ToLcList();
                                                }

                                                else
                                                {
                                                    
                                                    // With R not 1, no rectangle is built yet. The flag
                                                    // makes the next pass of the corner loop build it
                                                    // from these sizes and the picked corner.
                                                    isRecBySize = true;
                                                }
                                                break;
                                            }
                                            else
                                            {
                                                PointInputer.WriteInfo("无效命令！");
                                            }
                                        }
                                    }
                                    break;
                                }
                                else
                                {
                                    PointInputer.WriteInfo("无效命令！");
                                }
                            }
                        }
                        // Only the R-at-1 case already has Segments filled, so only it leaves the
                        // corner loop. Otherwise the corner prompt is shown again.
                        if (R == 1)
                        {
                            break;
                        }
                    }
                    else if (secondPointInput.Option.ToUpper() == "R")//再次输入进入开始是第一个点相对第二个点转的角度
                    {
                        // R is set to 1 for the prompt. It is put back from preR when the typed
                        // text is neither a point nor a number, so a failed input keeps the
                        // earlier setting.
                        var preR = R;
                        R = 1;
                        // RecRotateP holds the current input position in UCS while the step 14
                        // prompt is open. It is cleared once a picked point has set the matrices.
                        RecRotateP = vportRt.ConvertWcsToUcs(PointInputer?.InputP, null);
                        var rotateS = createMethod.Steps[14];

                        InputResult rotateInput = await PointInputer.Execute(rotateS.Options, false);
                        if (PointInputer.isCancelled == true || rotateInput == null)
                        {
                            Cancel();
                            ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                            return;

                        }
                        else if (rotateInput.ValueX != null)
                        {
                            // A picked point gives both matrices from firstPoint and that point.
                            // firstPoint is used here in world coordinates, not the UCS value in
                            // fpUcs.
                            Vector2 fP = (Vector2)rotateInput.ValueX;
                            Matrix3 = Rect2d.PRRectang(firstPoint, fP);
                            FMatrix3 = Rect2d.FPRRectang(firstPoint, fP);
                            r = 1;
                            RecRotateP = null;

                        }
                        else if (rotateInput.ValueX == null)
                        {
                            // A typed number is passed as rad, together with firstPoint, to
                            // NRRectang and FNRRectang.
                            if (double.TryParse(rotateInput.Option, out double rad))
                            {
                                Matrix3 = Rect2d.NRRectang(rad,firstPoint);
                                FMatrix3 = Rect2d.FNRRectang(rad, firstPoint);
                                r = 1;
                            }
                            else
                            {
                                R = preR;
                            }
                        }
                    }
                    else if (secondPointInput.Option.ToUpper() == "A" || secondPointInput.Option.ToUpper() == "D" || secondPointInput.Option.ToUpper() == "R")
                    {
                        break;
                    }
                    else
                    {
                        PointInputer.WriteInfo("无效命令！");
                    }
            }
            // The foreach casts each item to Line2d. Each endpoint is converted from UCS back to
            // world coordinates in place before the polyline is created.
            foreach (Line2d item in Segments)
            {
                item.Start = vportRt.ConvertUcsToWcs(item.Start);
                item.End = vportRt.ConvertUcsToWcs(item.End);

            }
            // CreateRectang ignores a segment list that does not have exactly four items, so
            // CurrentPoly then stays null from the caller's reset.
            CreateRectang(Segments);
            // RectLengthLine2D is reset and PointInputer dropped before orthogonal mode is
            // restored.
            ElementAction.RectLengthLine2D = null;
            this.PointInputer = null;
            ViewportRuntime.IsOrthogonality = preIsOrthogonality;
        }

        //从命令菜单中选择矩形命令
        public async void ExecCreateRect(string[] args = null)
        {

            // StartCreating runs before the prompt and EndCreating after it, whether or not a
            // rectangle was made. Being async void, the method cannot be awaited by the menu
            // caller.
            await StartCreating();
            await CreateRectPoly();

            EndCreating();
        }
        #endregion

        #region 正多边形命令
        public async void ExecCreatePloygon(string[] args = null)
        {
            bool preIsOrthogonality = ViewportRuntime.IsOrthogonality;

            if (ViewportRuntime.IsOrthogonality)
            {
                ViewportRuntime.IsOrthogonality = false;
            }
            // Polygon is set to 1, and StartCreating runs before the first prompt is shown.
            Polygon = 1;
            this.PointInputer = new PointInputer(docEditor);
            this.CmdTextInputer = new CmdTextInputer(docEditor);
            await StartCreating();

            LcCreateMethod createMethod;
           
            while (true)
            {

                createMethod = CreateMethods[2];
                polyLineType = LcPolyLine.PlineSegmentType.Line;
                _methodName = createMethod.Name;
                
                var sideS = createMethod.Steps[0];
                // The prompt shows the current Sides in angle brackets as the default value.
                CmdTextInputer.InputText sidesInput = await CmdTextInputer.Execute(sideS.Options + "<" + Sides.ToString() + ">：");//输出输入边长数值
                if (sidesInput == null || CmdTextInputer.isCancelled == true)
                {
                    Cancel();
                    this.PointInputer = null;
                    ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                    return;

                }
                if(sidesInput.ValueX !=null)
                {
                    // Only integers from 3 to 1024 are accepted. For example, 6 sets Sides and
                    // moves on, while 2 or 2000 shows the range message and asks again. Text that
                    // is not an integer, including empty text, leaves Sides unchanged and moves
                    // on, which is how the shown default is taken.
                    if (sidesInput != null && int.TryParse(sidesInput.ValueX, out int newSides))//判断点坐标输入是否符合格式
                    {
                        if (newSides >= 3 && newSides <= 1024)
                        {
                            Sides = newSides;
                            break;
                        }
                        else if (newSides < 3 || newSides > 1024)
                        {
                            PointInputer.WriteInfo("需要3和1024之间的整数！");
                        }
                        else if (sidesInput.ValueX == "")
                        {
                            break;
                        }
                        else
                        {
                            PointInputer.WriteInfo("无效命令！");
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    // A null ValueX repeats the side-count prompt after the message.
                    PointInputer.WriteInfo("无效命令！");
                }
            }

            InputResult centerOrEdge;
            // Step 1 takes either a center point or the keyword E. Empty input and any other
            // keyword show a message and ask again.
            while (true)
            {
                var centerS = createMethod.Steps[1];
                centerOrEdge = await PointInputer.Execute(centerS.Options, false);//输入获取中点方式

                if (PointInputer.isCancelled == true || centerOrEdge == null)
                {
                    Cancel();
                    this.PointInputer = null;
                    ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                    return;
                }

                if (centerOrEdge.ValueX != null)
                {
                    break;
                }
                else if (centerOrEdge.Option == "")
                {
                    PointInputer.WriteInfo("需要点或选项关键字。");
                }
                else if (centerOrEdge.Option.ToUpper() == "E")
                {
                    break;
                }
                else if (centerOrEdge.Option.ToUpper() != "E")
                {
                    PointInputer.WriteInfo("无效命令！");
                }               
            }

            // A point means center mode. Otherwise E was chosen, and the edge endpoints are asked
            // for below.
            if (centerOrEdge.ValueX != null)
            {
                Center = (Vector2)centerOrEdge.ValueX;
                while (true)
                {
                    var centerP = createMethod.Steps[4];
                    if (InCircle == "")
                    {
                        InCircle = "I";
                    }
                    CmdTextInputer.InputText InORCircle = await CmdTextInputer.Execute(centerP.Options + "<" + InCircle.ToString() + ">:");//输出“指定圆半径”
                    if (InORCircle == null || CmdTextInputer.isCancelled == true)
                    {
                        Cancel();
                        this.PointInputer = null;
                        ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                        return;
                    }

                    if (InORCircle.ValueX != null)
                    {
                        // C selects the circumscribed builders. The value is stored in InCircle so
                        // the next run offers it as the default.
                        if (InORCircle.ValueX.ToUpper() == "C")
                        {
                            InCircle = "C";

                            InputResult cirPoint;
                            while (true)
                            {
                                var circumscribed = createMethod.Steps[5];
                                // Step 5 takes a point or a typed radius. A number must be above
                                // zero; for example, 0 or -2 brings the positive-value message.
                                // Text that is not a number brings the invalid-command message.
                                cirPoint = await PointInputer.Execute(circumscribed.Options, false);//输出“指定圆半径”

                                if (PointInputer.isCancelled == true || cirPoint == null)
                                {
                                    Cancel();
                                    this.PointInputer = null;
                                    ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                                    return;
                                }
                                if (cirPoint.ValueX != null)
                                {
                                    break;
                                }
                                else
                                {
                                    if (double.TryParse(cirPoint.Option, out double rad))
                                    {
                                        if (rad > 0)
                                        {
                                            radius = rad;
                                            // A typed radius builds the polygon at once with
                                            // CCRreateCenter. A picked point leaves the loop with
                                            // Segments still to be built just below.
                                            Segments = Polygon2d.CCRreateCenter(Sides, Center, radius).ToLcList();
                                            break;
                                        }
                                        else if (rad <= 0)
                                        {
                                            PointInputer.WriteInfo("值必须非0且正！");
                                        }
                                    }
                                    else
                                    {
                                        PointInputer.WriteInfo("无效命令！");
                                    }
                                }
                            }

                            // Example: Center (0, 0) and a pick at (3, 4) give radius 5. The
                            // picked point is passed to CCreateCenter along with that radius.
                            if (cirPoint.ValueX != null)
                            {
                                secondPoint = (Vector2)cirPoint.ValueX;
                                radius = Vector2.Distance(Center, secondPoint);
                                Segments = Polygon2d.CCreateCenter(Sides, Center, radius, secondPoint).ToLcList();
                            }
                            break;

                        }
                        else if (InORCircle.ValueX.ToUpper() == "I" || InORCircle.ValueX == "" || InORCircle.ValueX != null)
                        {
                            InCircle = "I";

                            InputResult wcs;
                            while (true)
                            {
                                var inscribed = createMethod.Steps[5];
                                wcs = await PointInputer.Execute(inscribed.Options, false);//输出“指定圆半径”

                                if (PointInputer.isCancelled == true || wcs == null)
                                {
                                    Cancel();
                                    this.PointInputer = null;
                                    ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                                    return;
                                }
                                if (wcs.ValueX != null)
                                {
                                    break;
                                }
                                else
                                {
                                    if (double.TryParse(wcs.Option, out double rad))
                                    {
                                        if (rad > 0)
                                        {
                                            radius = rad;
                                            // Same radius rules as the C branch, using the
                                            // inscribed builder for a typed radius.
                                            Segments = Polygon2d.ICRreateCenter(Sides, Center, radius).ToLcList();
                                            break;
                                        }
                                        else if (rad <= 0)
                                        {
                                            PointInputer.WriteInfo("值必须非0且正！");
                                        }
                                    }
                                    else
                                    {
                                        PointInputer.WriteInfo("无效命令！");

                                    }
                                }
                               
                            }

                            if (wcs.ValueX != null)
                            {
                                secondPoint = (Vector2)wcs.ValueX;
                                radius = Vector2.Distance(Center, secondPoint);
                                // Radius is the distance from Center to the pick, as in the C
                                // branch, and the point is passed to ICreateCenter.
                                Segments = Polygon2d.ICreateCenter(Sides, Center, radius, secondPoint).ToLcList();
                            }
                            break;

                        }
                        else
                        {
                            PointInputer.WriteInfo("无效命令！");
                        }
                    }
                    else
                    {
                        PointInputer.WriteInfo("无效命令！");

                    }

                }
                

            }
            else
            {
                InputResult vertex;
                while (true)
                {
                    // Edge mode: step 2 takes the first endpoint and step 3 the second. A typed
                    // keyword only shows a message and repeats the prompt.
                    var vertices = createMethod.Steps[2];

                    vertex = await PointInputer.Execute(vertices.Options, false);//输出“指定边的第一个端点”
                    if (PointInputer.isCancelled == true)
                    {
                        Cancel();
                        this.PointInputer = null;
                        ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                        return;                    
                    }
                    else if (vertex.ValueX != null)
                    {
                        break;
                    }
                    else
                    {
                        PointInputer.WriteInfo("无效命令！");
                    }
                }
                if (vertex.ValueX != null)
                {
                    firstPoint = (Vector2)vertex.ValueX;
                }

                InputResult enPoint;
                while (true)
                {
                    var endpoint = createMethod.Steps[3];

                    enPoint = await PointInputer.Execute(endpoint.Options, false);//输出“指定边的第二个端点”
                    if (PointInputer.isCancelled == true || enPoint == null)
                    {
                        Cancel();
                        this.PointInputer = null;
                        ViewportRuntime.IsOrthogonality = preIsOrthogonality;
                        return;

                    }
                    else if (enPoint.ValueX != null)
                    {
                        break;
                    }
                    else
                    {
                        PointInputer.WriteInfo("无效命令！");
                    }
                }
                if (enPoint.ValueX != null)
                {
                    secondPoint = (Vector2)enPoint.ValueX;
                    // The endpoints go to CreateSide as picked, with no UCS conversion like the
                    // one applied to rectangles.
                    Segments = Polygon2d.CreateSide(Sides, firstPoint, secondPoint).ToLcList();
                }
            }
            // CreatePolygon skips a result of two or fewer segments. EndCreating and the
            // orthogonal restore run either way.
            CreatePolygon(Segments); 
            this.PointInputer = null;
            EndCreating();
            ViewportRuntime.IsOrthogonality = preIsOrthogonality;
        }
        #endregion
        #region 创建

        /// <summary>
        /// 创建矩形
        /// </summary>
        /// <param name="seg">矩形边集</param>
        private void CreateRectang(LcList<Curve2d> seg)
        {
            // Exactly four segments are required. Null or any other count adds nothing.
            if (seg == null || seg.Count != 4)
                return;
            var doc = docRt.Document;
            // The segments are added to the active element set with true as the second argument,
            // and the new polyline becomes CurrentPoly, which OtherActionCreatingRect checks.
            CurrentPoly = vportRt.ActiveElementSet.AddPolyline(seg.ToLcListCurve(), true);

            // The current selection is cleared once the rectangle has been added.
            docRt.Action.ClearSelects();
        }


        private void CreatePolygon(LcList<Curve2d> Seg)
        {
            // At least three segments are required. Null, or two or fewer, adds nothing and leaves
            // CurrentPoly unchanged.
            if (Seg == null || Seg.Count <= 2)
                return;
            var doc = docRt.Document;
            // The same true argument is passed as for rectangles, and the polygon becomes
            // CurrentPoly.
            CurrentPoly = vportRt.ActiveElementSet.AddPolyline(Seg.ToLcListCurve(),true);
            docRt.Action.ClearSelects();
        }
        //设置当前坐标系的坐标原点和坐标轴方向
        private bool SetLastNormalize(bool isClosed, List<Curve2d> Segments)
        {
            // Stores the end direction and end point of the last segment on vportRt. Null or empty
            // input changes nothing, and true is returned in every case.
            if (Segments != null && Segments.Count != 0)
            {
                if (Segments[Segments.Count - 1] is Line2d)
                {
                    Line2d line = Segments[Segments.Count - 1] as Line2d;
                    // For a line, the direction is the normalized end minus start. For example,
                    // start (1, 1) and end (4, 5) give a difference of (3, 4), which normalizes to
                    // (0.6, 0.8).
                    vportRt.CreateNormalize = (line.End.Clone() - line.Start).Normalize();
                    vportRt.LastEnd = line.End.Clone();
                }
                else
                {
                    // Any last segment that is not a Line2d is handled as an Arc2d. ArcTangential
                    // receives a flag equal to the arc's IsClockwise value, and LastEnd is taken
                    // from Endp.
                    Arc2d arc2d = Segments[Segments.Count - 1] as Arc2d;
                    var dir = new Vector2();
                    if (arc2d.IsClockwise)
                    {
                        dir = Arc2d.ArcTangential(arc2d, true);

                    }
                    else
                    {
                        dir = Arc2d.ArcTangential(arc2d, false);
                    }
                    vportRt.CreateNormalize = dir;
                    vportRt.LastEnd = arc2d.Endp.Clone();
                }
            }

            return true;
        }
        #endregion
        #endregion
    }
}
