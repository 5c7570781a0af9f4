/*
 * Runs the interactive polyline command as one long async method. Each await on
 * PointInputer.Execute shows a prompt taken from CreateMethods[0].Steps and returns a picked point
 * (ValueX), a keyword (Option), or an integer option whose point arrives in Extent. A first loop
 * fixes the start point. A second loop then moves between labeled blocks for line mode, arc mode,
 * the arc sub-options, typed length and width, using goto, continue and break. Each finished
 * segment is appended to Segments and firstPoint moves to its end, so segments chain. Fields such
 * as step, CommandName, Angle, radius and secondPoint carry values between blocks, and most exits
 * meet at PLend.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using AlbeDor.Runtime;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;

namespace AlbeDor.Drawing.Actions.Action
{
    public partial class PolyLineAction : Curve2dAction
    {

        /// <summary>
        /// The result lives in CurrentPoly rather than in a return value. Only a cancel at the
        /// start-point prompt calls Cancel and returns early, skipping the PLend finishing code.
        /// </summary>
        public async Task CreatePoly()
        {
            // step records which of the three main prompts last ran (1 first next point, 2
            // Looppoint, 3 arc mode); Loopwidth reads it to know where to resume. The arc
            // sub-option blocks leave it unchanged.
            int step = 0;
            // dim receives every integer option parsed below; depending on the block it is a
            // length, an angle, a radius, a width, or only a flag that the point in Extent should
            // be used.
            int dim;
            // CommandName tags the active sub-option ("L", "S", "CE", "PRA" and so on); within
            // this method only LoopRadiusChord reads it back, to single out the radius-then-angle
            // path.
            CommandName = "";
            // A fresh polyline is made for each run, and Segments refers to its Curve2ds
            // collection, so every Segments.Add below edits the polyline itself.
            CurrentPoly = new LcPolyLine();
            Segments = CurrentPoly.Curve2ds;
            // The polyline goes into the active element set when its first segment is added, so a
            // command that ends with no segments does not insert it through this handler.
            Segments.ItemAdded += () =>
            {
                if (Segments.Count == 1)
                {
                    //首段段开始进行渲染
                    vportRt.ActiveElementSet.InsertElement(CurrentPoly);
                }
            };

            // LineWidths refers to the polyline's width list; Loopwidth appends one start/end pair
            // to it for each W or H option.
            LineWidths = CurrentPoly.LineWidths;
            //获取创建方法
            var c_method = CreateMethods[0];
            // Both input helpers are built around docEditor for this run; every prompt below goes
            // through PointInputer, and its isCancelled flag is checked after every await.
            CmdTextInputer = new CmdTextInputer(docEditor);
            PointInputer = new PointInputer(this.docEditor);
            // arc2d holds the most recently built arc; each arc block overwrites it before
            // appending it.
            var arc2d = new Arc2d();

            // Start-point loop: it repeats until a start is fixed. A null result jumps to PLend,
            // where nothing is done because Segments is still empty.
            while (true)
            {
                polyLineType = LcPolyLine.PlineSegmentType.Line;
                step = 0;
                var fpstep = c_method.Steps[0];
                // Only this prompt uses coordinate entry; each of the three main prompts after it
                // switches dynamic input to length/angle entry.
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                var inputResult = await PointInputer.Execute(fpstep.Options, false);

                // Cancelling here ends through Cancel and returns at once, while cancels at later
                // prompts reach PLend and keep the segments already drawn.
                if (PointInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
                if (inputResult == null)
                {
                    goto PLend;
                }
                //用户输入了角点
                if (inputResult.ValueX != null)
                {
                    // startPoint keeps the polyline's origin, while firstPoint is the running end
                    // that moves after every segment; both start out equal.
                    startPoint = (Vector2)inputResult.ValueX;
                    firstPoint = (Vector2)inputResult.ValueX;
                    break;
                }
                // A typed integer is ignored at this prompt: only the non-integer branch prints a
                // message, so an integer just repeats the prompt silently.
                if (!int.TryParse(inputResult.Option, out dim))
                {
                    if (inputResult.Option == null)
                    {
                        // A null option starts the polyline at the document's PrePoint.
                        startPoint = docRt.Document.PrePoint.Clone();
                        firstPoint = docRt.Document.PrePoint.Clone();
                        break;
                    }
                    else if (inputResult.Option.ToUpper() == " " || inputResult.Option.ToUpper() == "")
                    {
                        // Enter or a space starts at the viewport's LastEnd; this is kept apart
                        // from the null option, which took PrePoint above.
                        startPoint = vportRt.LastEnd;
                        firstPoint = vportRt.LastEnd;
                        break;
                    }
                    // Any other text is reported as an invalid point and the start prompt repeats.
                    commandCenter.WriteInfo("点无效。");
                }
            }

            // Main loop. Its body holds every labeled block, so continue returns to the step 1
            // prompt, and a break outside the inner while loops leaves for PLend. A block that
            // ends without a goto falls into the label that follows it.
            while (true)
            {
                // Step 1 prompt, reached right after the start point, after some undo cases and
                // after a width option entered from here; unlike Looppoint it has no C (close)
                // case.
                step = 1;
                polyLineType = LcPolyLine.PlineSegmentType.Line;
                var fstep = c_method.Steps[1];
                PointInputer.InputSystem.DynamicInput.SetInputLengthAngle();
                var inputResult = await PointInputer.Execute(fstep.Options, false);
                // From here on a cancel breaks to PLend, so the segments already drawn are kept.
                if (PointInputer.isCancelled)
                {
                    break;
                }
                // A picked point is handled in the else branch; everything else is keyword
                // handling on Option, and a null Option ends the command.
                if (inputResult.ValueX == null)
                {
                    if (inputResult.Option == null)
                    {
                        break;
                    }
                    else if (inputResult.Option.ToUpper() == "A")
                    {
                        // A switches to arc mode without drawing anything.
                        goto Loopgetarc;
                    }
                    else if (inputResult.Option.ToUpper() == "L")
                    {
                        // L stores its tag and moves to Loopgetangle, which draws a line of typed
                        // length along the current direction.
                        CommandName = "L";
                        goto Loopgetangle;
                    }
                    else if (inputResult.Option.ToUpper() == "U")
                    {
                        // With nothing drawn, undo only echoes the prompt and a message, then
                        // repeats step 1; with segments present, control passes to Looppoint
                        // without calling an undo method here.
                        if (Segments.Count == 0)
                        {
                            commandCenter.WriteInfo($"PLINE下一个点或[圆弧(A)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：{inputResult.Option}");
                            commandCenter.WriteInfo("已放弃所有线段。");
                            continue;
                        }
                        else
                            goto Looppoint;
                    }
                    else if (inputResult.Option.ToUpper() == "W")
                    {
                        // isWidth picks full width (W) or half width (H); Loopwidth doubles
                        // half-width values before storing them.
                        isWidth = true;
                        goto Loopwidth;
                    }
                    else if (inputResult.Option.ToUpper() == "H")
                    {
                        isWidth = false;
                        goto Loopwidth;
                    }
                    else if (inputResult.Option.ToUpper() == " ")
                    {
                        break;
                    }
                    else
                    {
                        // The integer itself is not used here; the point to use arrives in Extent
                        // and becomes the end of a straight segment from firstPoint.
                        if (int.TryParse(inputResult.Option, out dim))
                        {
                            secondPoint = inputResult.Extent as Vector2;
                            var ls = new Line2d();
                            ls.Start = firstPoint;
                            ls.End = secondPoint;
                            Segments.Add(ls);
                            // ReSetCurrentPloy runs after every Segments.Add in this method,
                            // before firstPoint advances to the new end.
                            ReSetCurrentPloy();
                            firstPoint = inputResult.Extent as Vector2;
                            goto Looppoint;
                        }
                        else
                        {
                            // Text that matches no keyword prints a hint and repeats step 1.
                            commandCenter.WriteInfo("需要二维角点或选项关键字。");
                            continue;
                        }
                    }
                }
                //用户输入了角点
                else
                {
                    // A picked point adds a straight segment, then control falls through into
                    // Looppoint because that label follows this if/else directly.
                    secondPoint = (Vector2)inputResult.ValueX;
                    var ls = new Line2d();
                    ls.Start = firstPoint;
                    ls.End = secondPoint;
                    Segments.Add(ls);
                    ReSetCurrentPloy();
                    firstPoint = (Vector2)inputResult.ValueX;
                }

            // Looppoint: line mode after step 1, reached by fall-through or by goto, and it loops
            // on itself through goto. Setting step to 2 makes Loopwidth return here.
            Looppoint:
                {
                    polyLineType = LcPolyLine.PlineSegmentType.Line;
                    step = 2;
                    var st = c_method.Steps[2];
                    PointInputer.InputSystem.DynamicInput.SetInputLengthAngle();
                    var secondinputResult = await PointInputer.Execute(st.Options, false);
                    // CommandName is cleared after every answer, which ends an L sub-option that
                    // came back here from Loopgetangle.
                    CommandName = "";
                    if (PointInputer.isCancelled)
                    {
                        break;
                    }
                    if (secondinputResult.ValueX == null)
                    {
                        // A null option or Enter (below) ends the command with the segments drawn
                        // so far.
                        if (secondinputResult.Option == null)
                        {
                            break;
                        }
                        else if (secondinputResult.Option.ToUpper() == "A")
                        {
                            goto Loopgetarc;
                        }
                        else if (secondinputResult.Option.ToUpper() == "C")
                        {
                            // Close is handled by CloseGraphics, and then the command ends.
                            CloseGraphics();
                            break;
                        }
                        else if (secondinputResult.Option.ToUpper() == "L")
                        {
                            CommandName = "L";
                            goto Loopgetangle;
                        }
                        else if (secondinputResult.Option.ToUpper() == "W")
                        {
                            isWidth = true;
                            goto Loopwidth;
                        }
                        else if (secondinputResult.Option.ToUpper() == "H")
                        {
                            isWidth = false;
                            goto Loopwidth;
                        }
                        else if (secondinputResult.Option.ToUpper() == "U")
                        {
                            // Undoing the only segment calls UndoToLine and returns to the step 1 prompt,
                            // where Close is not offered.
                            if (Segments.Count == 0)
                            {
                                commandCenter.WriteInfo($"PLINE下一个点或[圆弧(A)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：{secondinputResult.Option}");
                                commandCenter.WriteInfo("已放弃所有线段。");
                                continue;
                            }
                            if (Segments.Count == 1)
                            {
                                commandCenter.WriteInfo($"PLINE下一个点或[圆弧(A)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：{secondinputResult.Option}");
                                UndoToLine();
                                continue;
                            }
                            else
                            {
                                commandCenter.WriteInfo($"PLINE下一个点或[圆弧(A)/闭合(C)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：{secondinputResult.Option}");
                                UndoToLine();
                                // After UndoToLine, a remaining last arc resumes arc mode and a remaining
                                // last line resumes line mode, so the prompt matches the current
                                // tail segment.
                                if (Segments[Segments.Count - 1] is Arc2d)
                                {
                                    commandCenter.WriteInfo($"指定圆弧的端点(按住Ctrl键以切换方向)或");
                                    goto Loopgetarc;
                                }
                                goto Looppoint;
                            }
                        }
                        //回车
                        else if (secondinputResult.Option.ToUpper() == " " || secondinputResult.Option.ToUpper() == "")
                        {
                            break;
                        }
                        else
                        {
                            // As in step 1, the integer's point is taken from Extent; unlike step
                            // 1, a keyword that matches nothing loops back through goto Looppoint
                            // instead of continue.
                            if (int.TryParse(secondinputResult.Option, out dim))
                            {
                                secondPoint = secondinputResult.Extent as Vector2;
                                var ls = new Line2d();
                                ls.Start = firstPoint;
                                ls.End = secondPoint;
                                Segments.Add(ls);
                                ReSetCurrentPloy();
                                // firstPoint takes ls.End, which is the same point as secondPoint.
                                firstPoint = ls.End;
                                goto Looppoint;
                            }
                            else
                            {
                                commandCenter.WriteInfo("需要二维角点或选项关键字。");
                                goto Looppoint;
                            }
                        }
                    }
                    else
                    {
                        // A picked point adds a straight segment and the prompt repeats.
                        secondPoint = (Vector2)secondinputResult.ValueX;
                        var ls = new Line2d();
                        ls.Start = firstPoint;
                        ls.End = secondPoint;
                        Segments.Add(ls);
                        ReSetCurrentPloy();
                        firstPoint = (Vector2)secondinputResult.ValueX;
                        goto Looppoint;
                    }
                }

            //画圆弧
            Loopgetarc:
                {
                    // Loopgetarc: arc mode. step 3 makes Loopwidth come back here, and every arc
                    // sub-option block ends by jumping back to this label.
                    step = 3;
                    // CommandName is cleared on entry, so a finished sub-option does not carry its
                    // tag into the next arc.
                    CommandName = "";
                    polyLineType = LcPolyLine.PlineSegmentType.Arc;
                    var arcstep = c_method.Steps[3];
                    PointInputer.InputSystem.DynamicInput.SetInputLengthAngle();
                    var arcinputResult = await PointInputer.Execute(arcstep.Options, false);
                    // A cancel or a null option in arc mode breaks the main loop to PLend.
                    if (PointInputer.isCancelled)
                    {
                        break;
                    }
                    if (arcinputResult.ValueX == null)
                    {
                        if (arcinputResult.Option == null)
                        {
                            break;
                        }
                        else if (arcinputResult.Option.ToUpper() == "L")
                        {
                            // L leaves arc mode for line mode without drawing.
                            goto Looppoint;
                        }
                        else if (arcinputResult.Option.ToUpper() == "CL")
                        {
                            // CL closes the shape through CloseGraphics and ends the command, the
                            // same as C in line mode.
                            CloseGraphics();
                            break;
                        }
                        else if (arcinputResult.Option.ToUpper() == "W")
                        {
                            isWidth = true;
                            goto Loopwidth;
                        }
                        else if (arcinputResult.Option.ToUpper() == "H")
                        {
                            isWidth = false;
                            goto Loopwidth;
                        }
                        else if (arcinputResult.Option.ToUpper() == "U")
                        {
                            // Undo in arc mode: with no segments only a message is shown. With one
                            // segment, UndoToArc runs and the command returns to the step 1 prompt.
                            // Otherwise UndoToArc runs and the prompt follows the type of the new last
                            // segment.
                            if (Segments.Count == 0)
                            {
                                commandCenter.WriteInfo($"PLINE[角度(A)/圆心(CE)/闭合(CL)/方向(D)/半宽(H)/直线(L)/半径(R)/第二个点(S)/放弃(U)/宽度(W)]：{arcinputResult.Option}");
                                commandCenter.WriteInfo("已放弃所有线段。");
                                // With no segments, undo stays in arc mode, unlike line mode,
                                // where the same case returns to step 1.
                                goto Loopgetarc;
                            }
                            if (Segments.Count == 1)
                            {
                                commandCenter.WriteInfo($"PLINE[圆弧(A)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：{arcinputResult.Option}");
                                UndoToArc();
                                continue;
                            }
                            commandCenter.WriteInfo($"PLINE[角度(A)/圆心(CE)/闭合(CL)/方向(D)/半宽(H)/直线(L)/半径(R)/第二个点(S)/放弃(U)/宽度(W)]：{arcinputResult.Option}");
                            UndoToArc();
                            // After UndoToArc, the new last segment decides the mode: a line
                            // resumes Looppoint, and an arc re-enters arc mode after printing the
                            // endpoint hint.
                            if (Segments[Segments.Count - 1] is Line2d)
                            {
                                goto Looppoint;
                            }
                            commandCenter.WriteInfo($"指定圆弧的端点(按住Ctrl键以切换方向)或");
                            goto Loopgetarc;
                        }
                        else if (arcinputResult.Option.ToUpper() == "S")
                        {
                            // Each arc sub-option stores its tag in CommandName and jumps to its
                            // own block; every one of them ends by adding an arc and returning to
                            // Loopgetarc.
                            CommandName = "S";
                            goto Loop2ndgetpoint;
                        }
                        else if (arcinputResult.Option.ToUpper() == "CE")
                        {
                            CommandName = "CE";
                            goto Loop3rdgetpoint;
                        }
                        else if (arcinputResult.Option.ToUpper() == "R")
                        {
                            CommandName = "R";
                            goto Loop4thgetpoint;
                        }
                        else if (arcinputResult.Option.ToUpper() == "A")
                        {
                            CommandName = "A";
                            goto Loop5thgetpoint;
                        }
                        else if (arcinputResult.Option.ToUpper() == "D")
                        {
                            CommandName = "D";
                            goto Loop6thgetpoint;
                        }
                        else if (arcinputResult.Option.ToUpper() == " " || arcinputResult.Option.ToUpper() == "")
                        {
                            // Enter or a space ends the command from arc mode.
                            break;
                        }
                        else if (int.TryParse(arcinputResult.Option, out dim))
                        {
                            // An integer of 0 is ignored and the arc prompt repeats; any other
                            // integer takes its end point from Extent.
                            if (dim == 0)
                            {
                                goto Loopgetarc;
                            }
                            secondPoint = arcinputResult.Extent as Vector2;
                            var segment = new LcPolyLine.PlineSegment();
                            segment.Start = firstPoint;
                            segment.End = secondPoint;
                            Vector2 refPoint;
                            // refPoint stands for the direction the path arrives from. With no
                            // segments it sits 5 units left of firstPoint, so firstPoint (10, 0)
                            // gives (5, 0). After a line it is that line's Start. After an arc it
                            // comes from GetVerticalpoint, using the last arc and the Angle stored
                            // when that arc was built.
                            if (Segments.Count == 0)
                            {
                                refPoint = new Vector2(firstPoint.X - 5, firstPoint.Y);
                            }
                            else if (Segments.LastOrDefault().Type == Curve2dType.Arc2d)
                            {
                                var lastArc = Segments.LastOrDefault() as Arc2d;
                                refPoint = GetVerticalpoint(lastArc.Endp, lastArc.Center, lastArc.Startp, Angle);
                            }
                            else
                            {
                                refPoint = (Segments.LastOrDefault() as Line2d).Start;
                            }
                            // Item1 of the returned tuple is used as the arc centre, and Item3 is
                            // kept in Angle for the next arc's refPoint. A null result adds a
                            // straight segment instead and stays in arc mode.
                            var circle = Circle2d.GetCircleBylinePoint(refPoint, segment.Start, segment.End);
                            if (circle == null)
                            {
                                var ls = new Line2d();
                                ls.Start = firstPoint;
                                ls.End = secondPoint;
                                Segments.Add(ls);
                                ReSetCurrentPloy();
                                firstPoint = ls.End;
                                goto Loopgetarc;
                            }
                            Angle = circle.Item3;
                            // The arc is built counter-clockwise first and flips to clockwise when
                            // PointInputer's GeoUtil.PointLocationWithLine reports refPoint on the
                            // positive side of the chord from firstPoint to secondPoint. Midp is
                            // recomputed afterwards so it matches the final direction.
                            arc2d = Arc2d.CreatePCE(firstPoint, circle.Item1, secondPoint, false);
                            if (GeoUtil.PointLocationWithLine(refPoint, firstPoint, secondPoint) > 0)
                            {
                                arc2d.IsClockwise = true;
                            }
                            arc2d.Midp = arc2d.GetMidPoint(arc2d.IsClockwise);
                            Segments.Add(arc2d);
                            ReSetCurrentPloy();
                            // firstPoint moves to the arc's own Endp rather than to the entered
                            // point.
                            firstPoint = arc2d.Endp;
                            goto Loopgetarc;
                        }
                        else
                        {
                            commandCenter.WriteInfo("需要二维角点或选项关键字。");
                            commandCenter.WriteInfo("指定圆弧的端点(按住Ctrl键以切换)或");
                            goto Loopgetarc;
                        }
                    }
                    else
                    {
                        // A picked endpoint goes through the same construction as the integer case
                        // above: refPoint, the circle, the clockwise test, then Midp.
                        secondPoint = (Vector2)arcinputResult.ValueX;
                        var segment = new LcPolyLine.PlineSegment();
                        segment.Start = firstPoint;
                        segment.End = secondPoint;
                        segment.Type = LcPolyLine.PlineSegmentType.Arc;
                        Vector2 refPoint;
                        if (Segments.Count == 0)
                        {
                            refPoint = new Vector2(firstPoint.X - 5, firstPoint.Y);
                        }
                        else if (Segments.LastOrDefault().Type == Curve2dType.Arc2d)
                        {
                            var lastArc = Segments.LastOrDefault() as Arc2d;
                            refPoint = GetVerticalpoint(lastArc.Endp, lastArc.Center, lastArc.Startp, Angle);
                        }
                        else
                        {
                            refPoint = (Segments.LastOrDefault() as Line2d).Start;
                        }
                        var circle = Circle2d.GetCircleBylinePoint(refPoint, segment.Start, segment.End);
                        if (circle == null)
                        {
                            var ls = new Line2d();
                            ls.Start = firstPoint;
                            ls.End = secondPoint;
                            Segments.Add(ls);
                            ReSetCurrentPloy();
                            firstPoint = ls.End;
                            goto Loopgetarc;
                        }
                        Angle = circle.Item3;
                        arc2d = Arc2d.CreatePCE(firstPoint, circle.Item1, secondPoint, false);
                        if (GeoUtil.PointLocationWithLine(refPoint, firstPoint, secondPoint) > 0)
                        {
                            arc2d.IsClockwise = true;
                        }
                        arc2d.Midp = arc2d.GetMidPoint(arc2d.IsClockwise);
                        Segments.Add(arc2d);
                        ReSetCurrentPloy();
                        firstPoint = arc2d.Endp;
                        goto Loopgetarc;
                    }
                }

            //第二个点
            Loop2ndgetpoint:
                {
                    // Loop2ndgetpoint: three-point arc. The first inner loop asks for the second
                    // (through) point, the second asks for the end point, and each repeats until
                    // it gets a point it accepts.
                    while (true)
                    {
                        polyLineType = LcPolyLine.PlineSegmentType.Line;
                        var method = c_method.Steps[4];
                        var threeinputResult = await PointInputer.Execute(method.Options, false);
                        // A cancel in any sub-prompt jumps straight to PLend, which is where a
                        // cancel at a main prompt arrives through break.
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }
                        if (threeinputResult.ValueX == null)
                        {
                            if (int.TryParse(threeinputResult.Option, out dim))
                            {
                                secondPoint = threeinputResult.Extent as Vector2;
                            }
                            else
                            {
                                // A null option or a space prints an invalid-point message; any
                                // other non-integer text repeats the prompt silently.
                                if (threeinputResult.Option == null || threeinputResult.Option.ToUpper() == " ")
                                {
                                    commandCenter.WriteInfo("二维点无效。");
                                }
                                continue;
                            }
                        }
                        else
                        {
                            secondPoint = (Vector2)threeinputResult.ValueX;
                        }
                        // A second point that compares equal to firstPoint under Vector2's !=
                        // operator is refused and asked for again.
                        if (secondPoint != firstPoint)
                        {
                            break;
                        }
                        commandCenter.WriteInfo("输入点无效，请重新输入。");
                    }
                    while (true)
                    {
                        polyLineType = LcPolyLine.PlineSegmentType.Arc;
                        var method = c_method.Steps[5];
                        var threeinputResult = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }
                        if (threeinputResult.ValueX == null)
                        {
                            if (int.TryParse(threeinputResult.Option, out dim))
                            {
                                threePoint = threeinputResult.Extent as Vector2;
                            }
                            else
                            {
                                if (threeinputResult.Option?.ToUpper() == " " || threeinputResult.Option?.ToUpper() == "")
                                {
                                    commandCenter.WriteInfo("二维点无效。");
                                }
                                continue;
                            }
                        }
                        else
                        {
                            threePoint = (Vector2)threeinputResult.ValueX;
                        }
                        // The end point must differ from both firstPoint and the through point.
                        if (threePoint != firstPoint && threePoint != secondPoint)
                        {
                            break;
                        }
                        commandCenter.WriteInfo("输入点无效，请重新输入。");
                    }
                    // CreateARC builds the arc from start, through-point and end. It is added
                    // without CtrlShift, and firstPoint becomes the entered end point.
                    arc2d = Arc2d.CreateARC(firstPoint, secondPoint, threePoint);
                    Segments.Add(arc2d);
                    ReSetCurrentPloy();
                    firstPoint = threePoint;
                    goto Loopgetarc;
                }

            //圆心
            Loop3rdgetpoint:
                {
                    // Loop3rdgetpoint: centre option. The first loop stores the centre in
                    // secondPoint. The second takes an end point, an integer angle, or A or L,
                    // which hand the rest to LoopCenterAngle or LoopCenterLength.
                    while (true)
                    {
                        // polyLineType is Line while an auxiliary point such as this centre is
                        // asked for, and Arc at the final end prompt, a pattern most sub-option
                        // blocks follow.
                        polyLineType = LcPolyLine.PlineSegmentType.Line;
                        var method = c_method.Steps[6];
                        var centerResult = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }
                        if (centerResult.ValueX != null)
                        {
                            secondPoint = (Vector2)centerResult.ValueX;
                            break;
                        }
                        if (int.TryParse(centerResult.Option, out dim))
                        {
                            secondPoint = centerResult.Extent as Vector2;
                            break;
                        }
                        // Blank input prints an invalid-point message; other text repeats the
                        // prompt silently.
                        if (centerResult.Option?.ToUpper() == " " || centerResult.Option?.ToUpper() == "")
                        {
                            commandCenter.WriteInfo("二维点无效。");
                        }
                    }
                    while (true)
                    {
                        polyLineType = LcPolyLine.PlineSegmentType.Arc;
                        var method = c_method.Steps[7];
                        var endResult = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }
                        if (endResult.ValueX != null)
                        {
                            // A picked end gives only a direction. The end is placed on the circle
                            // of radius |firstPoint − centre| along the ray from the centre
                            // through the pick. With firstPoint (0, 0), centre (10, 0) and pick
                            // (10, 20), the radius is 10, dir is (0, 1) and threePoint is (10,
                            // 10).
                            double dx = secondPoint.X - firstPoint.X;
                            double dy = secondPoint.Y - firstPoint.Y;
                            double centerRadius = Math.Sqrt(Math.Pow(dx, 2) + Math.Pow(dy, 2));
                            var dir = ((Vector2)endResult.ValueX - secondPoint).Normalize();
                            threePoint = secondPoint + dir * centerRadius;
                            break;
                        }
                        if (endResult.Option?.ToUpper() == "A")
                        {
                            // PCA and PCL tag the centre-then-angle and centre-then-chord-length
                            // paths; secondPoint still holds the centre for those blocks.
                            CommandName = "PCA";
                            goto LoopCenterAngle;
                        }
                        if (endResult.Option?.ToUpper() == "L")
                        {
                            CommandName = "PCL";
                            goto LoopCenterLength;
                        }
                        if (int.TryParse(endResult.Option, out dim))
                        {
                            // A typed angle in degrees is reduced into the range −180 to 180, and
                            // the end is placed at that angle on the circle around the centre.
                            // C#'s % keeps the sign, so 270 and −450 both become −90. With
                            // firstPoint (0, 0) and centre (10, 0), 90 gives (10, 10), and −90
                            // gives (10, −10) through the else branch's absolute value and negated
                            // sine.
                            dim %= 360;
                            double centerRadius = Vector2.Distance(firstPoint, secondPoint);
                            if (dim > 180)
                            {
                                dim -= 360;
                            }
                            if (dim < -180)
                            {
                                dim += 360;
                            }
                            if (dim > 0)
                            {
                                threePoint = new Vector2(secondPoint.X + centerRadius * Math.Cos(dim * Math.PI / 180), secondPoint.Y + centerRadius * Math.Sin(dim * Math.PI / 180));
                            }
                            else
                            {
                                dim = Math.Abs(dim);
                                threePoint = new Vector2(secondPoint.X + centerRadius * Math.Cos(dim * Math.PI / 180), secondPoint.Y - centerRadius * Math.Sin(dim * Math.PI / 180));
                            }
                            break;
                        }
                        // Any other answer, blank included, prints the keyword hint and repeats
                        // the end prompt.
                        commandCenter.WriteInfo("需要二维角点或选项关键字。");
                    }
                    // The arc is built from start, centre and end, then passed through CtrlShift
                    // with the current isCtrl before being added.
                    arc2d = Arc2d.CreatePCE(firstPoint, secondPoint, threePoint, false);
                    arc2d = CtrlShift(isCtrl, arc2d);
                    Segments.Add(arc2d);
                    ReSetCurrentPloy();
                    firstPoint = threePoint;
                    goto Loopgetarc;
                }

            //半径
            Loop4thgetpoint:
                {
                    // Loop4thgetpoint: radius option. A picked point is kept in secondPoint, and
                    // its distance from firstPoint later becomes the radius. A typed integer sets
                    // radius and nulls secondPoint, which later selects the numeric CreatePER
                    // overload.
                    while (true)
                    {
                        polyLineType = LcPolyLine.PlineSegmentType.Line;
                        var method = c_method.Steps[8];
                        var radiusResult = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }
                        if (radiusResult.ValueX != null)
                        {
                            secondPoint = (Vector2)radiusResult.ValueX;
                            break;
                        }
                        if (int.TryParse(radiusResult.Option, out dim))
                        {
                            radius = dim;
                            secondPoint = null;
                            break;
                        }
                        if (radiusResult.Option?.ToUpper() == " " || radiusResult.Option?.ToUpper() == "")
                        {
                            commandCenter.WriteInfo("二维点无效。");
                        }
                    }
                    while (true)
                    {
                        polyLineType = LcPolyLine.PlineSegmentType.Arc;
                        var method = c_method.Steps[9];
                        var endResult = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }
                        if (endResult.ValueX != null)
                        {
                            threePoint = (Vector2)endResult.ValueX;
                            break;
                        }
                        // A hands the remaining prompts to LoopRadiusAngle, keeping whichever of
                        // secondPoint or radius was set above.
                        if (endResult.Option?.ToUpper() == "A")
                        {
                            CommandName = "PRA";
                            goto LoopRadiusAngle;
                        }
                        // A typed integer is checked as a chord length against the diameter, while
                        // the end point itself comes from Extent. With radius 5, a value of 9 is
                        // accepted, but 10 or 12 is refused with a message and the prompt repeats.
                        // A picked radius point first resets radius to its distance from
                        // firstPoint.
                        if (int.TryParse(endResult.Option, out dim))
                        {
                            if (secondPoint != null)
                            {
                                radius = Vector2.Distance(firstPoint, secondPoint);
                            }
                            if (dim < radius * 2)
                            {
                                threePoint = endResult.Extent as Vector2;
                                break;
                            }
                            commandCenter.WriteInfo($"输入长度大于最大弦长，请重新输入或按Ctrl键切换方向。");
                        }
                        else if (endResult.Option?.ToUpper() == " " || endResult.Option?.ToUpper() == "")
                        {
                            commandCenter.WriteInfo($"需要二维角点或选项关键字。");
                        }
                    }
                    // A null secondPoint means the radius was typed, so the numeric overload is
                    // used; otherwise the picked radius point is passed.
                    if (secondPoint == null)
                    {
                        arc2d = Arc2d.CreatePER(firstPoint, threePoint, radius);
                    }
                    else
                    {
                        arc2d = Arc2d.CreatePER(firstPoint, threePoint, secondPoint);
                    }
                    arc2d = CtrlShift(isCtrl, arc2d);
                    Segments.Add(arc2d);
                    ReSetCurrentPloy();
                    firstPoint = threePoint;
                    goto Loopgetarc;
                }

            //角度
            Loop5thgetpoint:
                {
                    // Loop5thgetpoint: included-angle option. A picked point is stored in
                    // secondPoint. A typed angle is reduced modulo 360 and split into Angle and
                    // its complement Angle1, with the side set by whether the live cursor InputP
                    // lies below firstPoint. For 90 with the cursor above, Angle is 90 and Angle1
                    // is 270; with it below, Angle is 270 and Angle1 is 90.
                    while (true)
                    {
                        polyLineType = LcPolyLine.PlineSegmentType.Line;
                        var method = c_method.Steps[10];
                        var angleResult = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }
                        if (angleResult.ValueX != null)
                        {
                            secondPoint = (Vector2)angleResult.ValueX;
                            break;
                        }
                        if (int.TryParse(angleResult.Option, out dim))
                        {
                            dim = dim % 360;
                            if (PointInputer?.InputP.Y < firstPoint.Y)
                            {
                                Angle = 360 - dim;
                                Angle1 = dim;
                            }
                            else
                            {
                                Angle = dim;
                                Angle1 = 360 - dim;
                            }
                            secondPoint = null;
                            break;
                        }
                        if (angleResult.Option?.ToUpper() == " " || angleResult.Option?.ToUpper() == "")
                        {
                            commandCenter.WriteInfo("二维点无效。");
                        }
                    }
                    while (true)
                    {
                        polyLineType = LcPolyLine.PlineSegmentType.Arc;
                        var method = c_method.Steps[11];
                        var endResult = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }
                        if (endResult.ValueX != null)
                        {
                            threePoint = (Vector2)endResult.ValueX;
                            break;
                        }
                        // CE and R carry the angle on to LoopAngleCenter or LoopAngleRadius.
                        if (endResult.Option?.ToUpper() == "CE")
                        {
                            CommandName = "PAC";
                            goto LoopAngleCenter;
                        }
                        if (endResult.Option?.ToUpper() == "R")
                        {
                            CommandName = "PAR";
                            goto LoopAngleRadius;
                        }
                        if (int.TryParse(endResult.Option, out dim))
                        {
                            threePoint = endResult.Extent as Vector2;
                            break;
                        }
                        if (endResult.Option?.ToUpper() == " " || endResult.Option?.ToUpper() == "")
                        {
                            commandCenter.WriteInfo("需要二维角点或选项关键字。");
                        }
                    }
                    // As in the radius block, a null secondPoint selects the overload that takes
                    // the typed Angle.
                    if (secondPoint == null)
                    {
                        arc2d = Arc2d.CreatePEA(firstPoint, threePoint, Angle);
                    }
                    else
                    {
                        arc2d = Arc2d.CreatePEA(firstPoint, threePoint, secondPoint);
                    }
                    arc2d = CtrlShift(isCtrl, arc2d);
                    Segments.Add(arc2d);
                    ReSetCurrentPloy();
                    firstPoint = threePoint;
                    goto Loopgetarc;
                }

            //方向
            Loop6thgetpoint:
                {
                    // Loop6thgetpoint: direction option. A picked point is kept in secondPoint as
                    // the direction; a typed angle or Enter instead sets Angle and nulls
                    // secondPoint. Any other text repeats the prompt silently.
                    while (true)
                    {
                        polyLineType = LcPolyLine.PlineSegmentType.Line;
                        var method = c_method.Steps[12];
                        var sixinputRst = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }
                        if (sixinputRst.ValueX != null)
                        {
                            secondPoint = (Vector2)sixinputRst.ValueX;
                            break;
                        }
                        if (int.TryParse(sixinputRst.Option, out dim))
                        {
                            // The typed angle is reduced modulo 360 and then folded by the side of
                            // firstPoint that the Extent point lies on. Above or level, values
                            // beyond ±180 wrap, so 270 becomes −90. Below, the sign is mirrored:
                            // 90 becomes −90, 270 becomes 90, −90 becomes 90 and −270 becomes −90.
                            Angle = dim % 360;
                            if ((sixinputRst.Extent as Vector2).Y < firstPoint.Y)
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
                                if (Angle > 0)
                                {
                                    if (Angle > 180)
                                    {
                                        Angle = Angle - 360;
                                    }
                                }
                                else
                                {
                                    if (Angle < -180)
                                    {
                                        Angle = 360 + Angle;
                                    }
                                }
                            }
                            secondPoint = null;
                            break;
                        }
                        if (sixinputRst.Option?.ToUpper() == " " || sixinputRst.Option?.ToUpper() == "")
                        {
                            // Enter takes the direction from firstPoint to the live cursor InputP
                            // through Atan2, converted to degrees, then applies the same folding;
                            // a cursor below firstPoint gives a negative angle whose sign flips,
                            // so −60 becomes 60.
                            var endSegment = PointInputer?.InputP;
                            Angle = System.Math.Atan2(endSegment.Y - firstPoint.Y, endSegment.X - firstPoint.X) * 180 / Math.PI;
                            if (endSegment.Y < firstPoint.Y)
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
                                if (Angle > 0)
                                {
                                    if (Angle > 180)
                                    {
                                        Angle = Angle - 360;
                                    }
                                }
                                else
                                {
                                    if (Angle < -180)
                                    {
                                        Angle = 360 + Angle;
                                    }
                                }
                            }
                            secondPoint = null;
                            break;
                        }
                    }
                    // The end point comes from a pick or, for an integer option, from Extent;
                    // blank input prints a message and other text repeats.
                    while (true)
                    {
                        polyLineType = LcPolyLine.PlineSegmentType.Arc;
                        var method = c_method.Steps[13];
                        var endResult = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }
                        if (endResult.ValueX != null)
                        {
                            threePoint = (Vector2)endResult.ValueX;
                            break;
                        }
                        if (int.TryParse(endResult.Option, out dim))
                        {
                            threePoint = endResult.Extent as Vector2;
                            break;
                        }
                        if (endResult.Option?.ToUpper() == " " || endResult.Option?.ToUpper() == "")
                        {
                            commandCenter.WriteInfo("二维点无效。");
                        }
                    }
                    // CreatePED takes the folded Angle when no direction point was picked, and the
                    // picked point otherwise.
                    if (secondPoint == null)
                    {
                        arc2d = Arc2d.CreatePED(firstPoint, threePoint, Angle);
                    }
                    else
                    {
                        arc2d = Arc2d.CreatePED(firstPoint, threePoint, secondPoint);
                    }
                    arc2d = CtrlShift(isCtrl, arc2d);
                    Segments.Add(arc2d);
                    ReSetCurrentPloy();
                    firstPoint = threePoint;
                    goto Loopgetarc;
                }

            //圆心后输入角度
            LoopCenterAngle:
                {
                    // LoopCenterAngle: the centre is still in secondPoint. A picked point or a
                    // typed angle (reduced modulo 360, with threePoint nulled) selects the
                    // CreatePCA overload, and the arc's Endp then replaces threePoint, so the next
                    // segment starts at the real arc end.
                    while (true)
                    {
                        var method = c_method.Steps[14];
                        var angleResult = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }
                        if (angleResult.ValueX != null)
                        {
                            threePoint = (Vector2)angleResult.ValueX;
                            break;
                        }
                        if (int.TryParse(angleResult.Option, out dim))
                        {
                            Angle = dim % 360;
                            threePoint = null;
                            break;
                        }
                        if (angleResult.Option?.ToUpper() == " " || angleResult.Option?.ToUpper() == "")
                        {
                            commandCenter.WriteInfo("二维点无效。");
                        }
                    }
                    if (threePoint == null)
                    {
                        arc2d = Arc2d.CreatePCA(firstPoint, secondPoint, Angle);
                    }
                    else
                    {
                        arc2d = Arc2d.CreatePCA(firstPoint, secondPoint, threePoint);
                    }
                    arc2d = CtrlShift(isCtrl, arc2d);
                    threePoint = arc2d.Endp;
                    Segments.Add(arc2d);
                    ReSetCurrentPloy();
                    firstPoint = threePoint;
                    goto Loopgetarc;
                }

            //圆心后输入弦长
            LoopCenterLength:
                {
                    // LoopCenterLength: a typed chord length may be at most twice the
                    // start-to-centre distance. With the centre 5 away, 10 is accepted but 12 is
                    // refused and asked for again. A picked point goes to the point overload of
                    // CreatePCL.
                    while (true)
                    {
                        var method = c_method.Steps[15];
                        var lengthResult = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }
                        if (lengthResult.ValueX != null)
                        {
                            threePoint = (Vector2)lengthResult.ValueX;
                            break;
                        }
                        if (int.TryParse(lengthResult.Option, out dim))
                        {
                            Length = dim;
                            double temp = Vector2.Distance(firstPoint, secondPoint);
                            if (Length > 2 * temp)
                            {
                                commandCenter.WriteInfo($"输入的弦长大于最大弦长，请重新输入或按Ctrl键切换方向。");
                                continue;
                            }
                            threePoint = null;
                            break;
                        }
                        if (lengthResult.Option?.ToUpper() == " " || lengthResult.Option?.ToUpper() == "")
                        {
                            commandCenter.WriteInfo("二维点无效。");
                        }
                    }
                    if (threePoint == null)
                    {
                        arc2d = Arc2d.CreatePCL(firstPoint, secondPoint, Length);
                    }
                    else
                    {
                        arc2d = Arc2d.CreatePCL(firstPoint, secondPoint, threePoint);
                    }
                    arc2d = CtrlShift(isCtrl, arc2d);
                    // The arc's Endp becomes the next start, since a typed length alone gives no
                    // end point.
                    threePoint = arc2d.Endp;
                    Segments.Add(arc2d);
                    ReSetCurrentPloy();
                    firstPoint = threePoint;
                    goto Loopgetarc;
                }

            //半径后输入角度
            LoopRadiusAngle:
                {
                    // LoopRadiusAngle follows the radius option and asks for the included angle. A
                    // pick goes to threePoint. A typed angle goes to Angle1, kept as typed when
                    // Extent lies below firstPoint and as 360 minus it otherwise, with threePoint
                    // nulled. The block has no closing goto, so leaving this loop falls straight
                    // into LoopRadiusChord.
                    while (true)
                    {
                        polyLineType = LcPolyLine.PlineSegmentType.Line;
                        var method = c_method.Steps[16];
                        var angleResult = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }
                        if (angleResult.ValueX != null)
                        {
                            threePoint = (Vector2)angleResult.ValueX;
                            break;
                        }
                        if (int.TryParse(angleResult.Option, out dim))
                        {
                            dim = dim % 360;
                            if ((angleResult.Extent as Vector2).Y < firstPoint.Y)
                            {
                                Angle1 = dim;
                            }
                            else
                            {
                                Angle1 = 360 - dim;
                            }
                            threePoint = null;
                            break;
                        }
                        if (angleResult.Option?.ToUpper() == " " || angleResult.Option?.ToUpper() == "")
                        {
                            commandCenter.WriteInfo("二维点无效。");
                        }
                    }
                }

            //弦的方向
            LoopRadiusChord:
                {
                    // LoopRadiusChord: the last prompt of the radius-then-angle and
                    // angle-then-radius paths, asking for the chord direction. A cancel here
                    // breaks the main loop, which reaches PLend like the gotos used elsewhere.
                    polyLineType = LcPolyLine.PlineSegmentType.Arc;
                    var method = c_method.Steps[17];
                    var chordResult = await PointInputer.Execute(method.Options, false);
                    if (PointInputer.isCancelled)
                    {
                        break;
                    }
                    if (chordResult.ValueX == null)
                    {
                        // A typed chord direction is stored in degrees reduced modulo 360. The
                        // Enter path below converts Atan2 to degrees.
                        if (int.TryParse(chordResult.Option, out dim))
                        {
                            chordAngle = dim % 360;
                            fourthpoint = null;
                        }
                        else
                        {
                            // Non-blank text that is not an integer repeats this prompt; blank
                            // input takes the direction from firstPoint to the live cursor InputP.
                            if (chordResult.Option?.ToUpper() != " " && chordResult.Option?.ToUpper() != "")
                            {
                                goto LoopRadiusChord;
                            }
                            var chordPoint = PointInputer?.InputP;
                            chordAngle = System.Math.Atan2(chordPoint.Y - firstPoint.Y, chordPoint.X - firstPoint.X) * 180 / Math.PI;
                            fourthpoint = null;
                        }
                    }
                    else
                    {
                        // A picked chord point is kept as fourthpoint and selects one of the
                        // point-based overloads below.
                        fourthpoint = (Vector2)chordResult.ValueX;
                    }
                    // A typed or Enter-derived chord uses the radius overload when secondPoint is
                    // null, or when a picked radius point is followed by a typed angle.
                    if (fourthpoint == null)
                    {
                        if (secondPoint == null)
                        {
                            arc2d = Arc2d.CreatePRA(firstPoint, radius, Angle1, chordAngle);
                        }
                        else if (threePoint == null && CommandName == "PRA")
                        {
                            // With firstPoint (0, 0) and a picked radius point (3, 4), radius
                            // becomes 5 before the typed angle and chord direction are applied.
                            radius = Vector2.Distance(firstPoint, secondPoint);
                            arc2d = Arc2d.CreatePRA(firstPoint, radius, Angle1, chordAngle);
                        }
                    }
                    else if (secondPoint != null && threePoint != null && fourthpoint != null)
                    {
                        // When secondPoint and threePoint were both picked along with the chord
                        // point, the all-points overload is used; any other mix with a picked
                        // chord point uses radius and Angle1.
                        arc2d = Arc2d.CreatePRA(firstPoint, threePoint, secondPoint, fourthpoint);
                    }
                    else
                    {
                        arc2d = Arc2d.CreatePRA(firstPoint, radius, Angle1, fourthpoint);
                    }
                    arc2d = CtrlShift(isCtrl, arc2d);
                    Segments.Add(arc2d);
                    ReSetCurrentPloy();
                    // firstPoint moves to the arc's Endp.
                    firstPoint = arc2d.Endp;
                    goto Loopgetarc;
                }

            //角度后输入圆心
            LoopAngleCenter:
                {
                    // LoopAngleCenter follows the included-angle option and asks for the centre,
                    // storing it in threePoint from a pick or from Extent.
                    while (true)
                    {
                        polyLineType = LcPolyLine.PlineSegmentType.Arc;
                        var method = c_method.Steps[18];
                        var centerResult = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }
                        if (centerResult.ValueX != null)
                        {
                            threePoint = (Vector2)centerResult.ValueX;
                            break;
                        }
                        if (int.TryParse(centerResult.Option, out dim))
                        {
                            threePoint = centerResult.Extent as Vector2;
                            break;
                        }
                        if (centerResult.Option?.ToUpper() == " " || centerResult.Option?.ToUpper() == "")
                        {
                            commandCenter.WriteInfo("二维点无效。");
                        }
                    }
                    // A picked angle point is converted to the direction from firstPoint in
                    // degrees, shifted into 0 to 360 when it lies below: a point straight below
                    // gives −90 from Atan2 and Angle becomes 270. A typed angle keeps the Angle
                    // set in Loop5thgetpoint, and this arc is added without CtrlShift.
                    if (secondPoint != null)
                    {
                        Angle = System.Math.Atan2(secondPoint.Y - firstPoint.Y, secondPoint.X - firstPoint.X) * 180 / Math.PI;
                        if (secondPoint.Y < firstPoint.Y)
                        {
                            Angle = 360 + Angle;
                        }
                    }
                    arc2d = Arc2d.CreatePCA(firstPoint, threePoint, Angle);
                    Segments.Add(arc2d);
                    ReSetCurrentPloy();
                    firstPoint = arc2d.Endp;
                    goto Loopgetarc;
                }

            //角度后输入半径
            LoopAngleRadius:
                {
                    // LoopAngleRadius takes the radius as a pick into threePoint, or as a typed
                    // value into radius with threePoint nulled; either way control jumps to
                    // LoopRadiusChord.
                    while (true)
                    {
                        polyLineType = LcPolyLine.PlineSegmentType.Line;
                        var method = c_method.Steps[19];
                        var radiusResult = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }
                        if (radiusResult.ValueX != null)
                        {
                            threePoint = (Vector2)radiusResult.ValueX;
                            goto LoopRadiusChord;
                        }
                        if (int.TryParse(radiusResult.Option, out dim))
                        {
                            radius = dim;
                            threePoint = null;
                            goto LoopRadiusChord;
                        }
                        if (radiusResult.Option?.ToUpper() == " " || radiusResult.Option?.ToUpper() == "")
                        {
                            commandCenter.WriteInfo("二维点无效。");
                        }
                    }
                }

            //画直线
            Loopgetangle:
                {
                    // Loopgetangle: the L (length) option. A pick is stored in secondPoint and
                    // control returns to Looppoint without adding a segment; a typed integer draws
                    // a line of that length from firstPoint.
                    while (true)
                    {
                        polyLineType = LcPolyLine.PlineSegmentType.Line;
                        var method = c_method.Steps[20];
                        var firstinp = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }
                        if (firstinp.ValueX != null)
                        {
                            secondPoint = (Vector2)firstinp.ValueX;
                            goto Looppoint;
                        }
                        if (int.TryParse(firstinp.Option, out dim))
                        {
                            var line2d = new Line2d();
                            line2d.Start = firstPoint;
                            // With no segments yet, the direction is vportRt.CreateNormalize when
                            // the active set has elements and that vector is set, and +X
                            // otherwise: from (2, 3) with 10 along +X, the end is (12, 3).
                            if (Segments.Count == 0)
                            {
                                if (vportRt.ActiveElementSet.Elements.Count > 0)
                                {
                                    if (vportRt.CreateNormalize != null)
                                    {
                                        line2d.End = firstPoint + dim * vportRt.CreateNormalize;
                                    }
                                    else
                                    {
                                        line2d.End = new Vector2(firstPoint.X + dim, firstPoint.Y);
                                    }
                                }
                                else
                                {
                                    line2d.End = new Vector2(firstPoint.X + dim, firstPoint.Y);
                                }
                            }
                            else
                            {
                                // After a line, the new line continues in the same direction: a
                                // last line from (0, 0) to (3, 4) gives (0.6, 0.8), so a length of
                                // 5 from (3, 4) ends at (6, 8). After an arc, the direction comes
                                // from Arc2d.ArcTangential with the arc's IsClockwise flag.
                                var vc = new Vector2();
                                if (Segments[Segments.Count - 1] is Line2d)
                                {
                                    var linead = Segments[Segments.Count - 1] as Line2d;
                                    vc = (linead.End - linead.Start).Normalize();
                                    line2d.End = firstPoint + dim * vc;
                                }
                                else
                                {
                                    var arcd = Segments[Segments.Count - 1] as Arc2d;
                                    if (arcd.IsClockwise)
                                    {
                                        vc = Arc2d.ArcTangential(arcd, true);
                                    }
                                    else
                                        vc = Arc2d.ArcTangential(arcd, false);
                                    line2d.End = firstPoint + dim * vc;
                                }
                            }
                            Segments.Add(line2d);
                            ReSetCurrentPloy();
                            firstPoint = line2d.End;
                            goto Looppoint;
                        }
                        // Blank input prints an invalid-point message; any other text repeats the
                        // prompt.
                        if (firstinp.Option.ToUpper() == " " || firstinp.Option.ToUpper() == "")
                        {
                            commandCenter.WriteInfo("二维点无效。");
                        }
                    }
                }

            //宽度
            Loopwidth:
                {
                    // Loopwidth asks first for the start width, then for the end width, using
                    // steps 21 and 22 for W and steps 23 and 24 for H. A typed integer sets the
                    // value, a picked point sets it to 0, and other text repeats the prompt.
                    while (true)
                    {
                        var method = c_method.Steps[21];
                        if (!isWidth)
                        {
                            method = c_method.Steps[23];
                        }
                        var s9inputres1 = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }

                        if (s9inputres1.ValueX == null)
                        {
                            if (int.TryParse(s9inputres1.Option, out dim))
                            {
                                startWidth = dim;
                                break;
                            }
                        }
                        else
                        {
                            startWidth = 0;
                            break;
                        }
                    }
                    while (true)
                    {
                        var method = c_method.Steps[22];
                        if (!isWidth)
                        {
                            method = c_method.Steps[24];
                        }
                        var s9inputres1 = await PointInputer.Execute(method.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            goto PLend;
                        }

                        if (s9inputres1.ValueX == null)
                        {
                            if (int.TryParse(s9inputres1.Option, out dim))
                            {
                                endWidth = dim;
                                break;
                            }
                        }
                        else
                        {
                            endWidth = 0;
                            break;
                        }
                    }
                    // Half widths are doubled before storing, so H with 3 and 5 adds (6, 10),
                    // while W with the same input adds (3, 5).
                    if (!isWidth)
                    {
                        LineWidths.Add((startWidth * 2, endWidth * 2));
                    }
                    else
                    {
                        LineWidths.Add((startWidth, endWidth));
                    }
                    // Both fields are reset, so the next W or H starts from 0.
                    startWidth = 0;
                    endWidth = 0;
                    // step tells which main prompt led here: 1 restarts the step 1 prompt, 2
                    // returns to Looppoint and 3 returns to arc mode; any other value breaks the
                    // main loop and ends the command.
                    switch (step)
                    {
                        case 1:
                            continue;
                        case 2:
                            goto Looppoint;
                        case 3:
                            goto Loopgetarc;
                    }
                    break;
                }
            }

        // PLend is reached by break from the main loop, by goto from the sub-prompts, and from the
        // start loop on a null result; nothing is finished when no segment was drawn.
        PLend:
            if (Segments.Count > 0)
            {
                // When the viewport's global offset is on and the polyline has curves, the
                // polyline is replaced by the result of OffsetApi.makeOffsetPolyline, using
                // GlobalOffSetLength.
                if (ViewportRuntime.IsGlobalOffSet && CurrentPoly.PolyLine.Curve2ds.Count > 0)
                {
                    CurrentPoly.PolyLine = AlbeDor.MathLib.Offset.OffsetApi.makeOffsetPolyline(CurrentPoly.PolyLine, true, ViewportRuntime.GlobalOffSetLength);
                }
                // SetLastNormalize is given a list built from Segments.Clone() rather than
                // Segments itself.
                SetLastNormalize(false, Segments.Clone().ToList());
            }
        }
    }
}
