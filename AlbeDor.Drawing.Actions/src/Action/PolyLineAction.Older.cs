/*
 * Runs the interactive polyline command as one long async method in which goto labels act as
 * prompt states. Each state takes a step from the first create method, awaits PointInputer, and
 * then branches on a picked point (ValueX), a typed number (an Option that parses as an int, with
 * its point in Extent) or an option keyword. Lines, tangent arcs and the other arc constructions
 * are added to the polyline's Curve2ds collection, RecreateElement is called, and firstPoint moves
 * to the new end so the next segment joins it. The width prompts add start and end width pairs to
 * LineWidths, then use stepIntex to return to the prompt that opened them. Fields such as
 * secondPoint, threePoint, Angle, Angle1 and radius are scratch state shared between states, and a
 * null point field means a typed value is used instead of a pick.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using OpenTK.Graphics.OpenGL;
using System;
using System.Linq;


namespace AlbeDor.Drawing.Actions.Action
{
    using PlineSegment = LcPolyLine.PlineSegment;
    using PlineSegmentType = LcPolyLine.PlineSegmentType;
    public partial class PolyLineAction : Curve2dAction
    {
        /// <summary>
        /// The polyline being drawn. Segments and LineWidths below refer to its Curve2ds and
        /// LineWidths collections, so each add in this method goes directly into it.
        /// </summary>
        LcPolyLine CurrentPoly { get; set; }
        /// <summary>
        /// Set only at the start prompt, together with firstPoint. Unlike firstPoint, it is not
        /// moved as segments are added.
        /// </summary>
        Vector2 startPoint { get; set; }//起点
        /// <summary>
        /// Current end of the polyline and the start of whatever segment comes next. Each state
        /// that adds a segment moves it to that segment's end, and every line and arc builder below
        /// reads it as the start.
        /// </summary>
        Vector2 firstPoint { get; set; }//第一点
        /// <summary>
        /// Second input with several uses: a line end, the middle point of a three-point arc, a
        /// centre, or a picked radius, angle or direction point, depending on the state. Several
        /// states set it to null after a typed value, so the later builder picks the overload that
        /// takes the number.
        /// </summary>
        Vector2 secondPoint { get; set; }//第二点
        /// <summary>
        /// Third input for the arc states. It is usually the arc end, but it is the centre in
        /// ChordAngle and a picked point in ArcAngle and ArcAngle1. CenterAngle, ArcChordLength3,
        /// ArcAngle and ArcAngle1 set it to null after a typed value.
        /// </summary>
        Vector2 threePoint { get; set; }
        /// <summary>
        /// Set to Arc by prompts whose answer completes an arc and to 0 by the others. CenterAngle
        /// and ArcChordLength3 do not set it, so they keep the Arc value set by CenterEnd.
        /// </summary>
        LcPolyLine.PlineSegmentType polyLineType { get; set; }
        /// <summary>
        /// Scratch values for the width dialogue. Both are reset to 0 once their pair is stored in
        /// LineWidths.
        /// </summary>
        double startWidth { get; set; }
        double endWidth { get; set; }
        /// <summary>
        /// Degrees shared across states. After a tangent arc it holds the third item of the circle
        /// found, which the next tangent arc passes to GetVerticalpoint. On the Angle, Direction,
        /// CenterAngle and ChordAngle paths it holds the typed or derived angle.
        /// </summary>
        double Angle { get; set; } = 0;
        /// <summary>
        /// The Angle state stores the typed angle and 360 minus it here and in Angle, choosing
        /// which goes where by the cursor's side. ArcAngle stores its own angle here for CreatePRA.
        /// </summary>
        double Angle1 { get; set; } = 0;
        /// <summary>
        /// Chord length typed in ArcChordLength3, checked against twice the start-to-centre
        /// distance before it is used.
        /// </summary>
        double Length { get; set; }
        /// <summary>
        /// A typed radius from Radius or ArcAngle1, or, in ArcChordLength, the distance from the
        /// start to a picked radius point. It keeps its value until another state overwrites it.
        /// </summary>
        double radius { get; set; }
        /// <summary>
        /// Chord direction in degrees from ChordDirection. It is either typed and reduced modulo
        /// 360, or measured from the start to the live cursor.
        /// </summary>
        double chordAngle { get; set; }
        /// <summary>
        /// ChordDirection stores the picked direction point here, or null when the direction was
        /// typed or taken from the cursor.
        /// </summary>
        Vector2 fourthpoint { get; set; }//可设置为圆弧的第二中间点默认初始值为null

        /// <summary>
        /// Its count drives several branches: the first add inserts the polyline into the element
        /// set, the undo options check it, and the end step only acts when it is non-zero.
        /// </summary>
        CurveCollection<Curve2d> Segments { get; set; }
        /// <summary>
        /// Each completed width or half-width dialogue adds one (start, end) pair here.
        /// </summary>
        ObservableCollection<(double startWidth, double endWidth)> LineWidths { get; set; }

        /// <summary>
        /// The whole command runs inside this async void method. Each await returns control to the
        /// caller while PointInputer waits for input, and execution resumes at the state that
        /// issued the prompt. Any state can be entered again as often as the user keeps answering.
        /// </summary>
        async public override void Execute(object data)
        {
            // CommandName records the sub-option being followed, such as "L", "S", "CE", "PCA",
            // "PCL", "PRA", "PAC" or "PAR". In this method it is read only in ChordDirection,
            // where "PRA" selects the overload that measures a picked radius point.
            CommandName = "";

            // A new polyline for each run. It is not inserted into the active element set here;
            // the handler below inserts it when segments arrive.
            CurrentPoly = new LcPolyLine();
            Segments = CurrentPoly.Curve2ds;
            // The handler runs after an addition and inserts CurrentPoly only when the collection
            // then holds exactly one segment, which is the first add of a run.
            Segments.ItemAdded += () =>
            {
                if (Segments.Count == 1)
                    vportRt.ActiveElementSet.InsertElement(CurrentPoly);
            };
            LineWidths = CurrentPoly.LineWidths;
            // Only the first create method is used. Its Steps list is indexed by fixed positions,
            // from 0 for the start point up to 24 for the second half-width, with one step per
            // prompt below.
            var createMethod = CreateMethods[0];
            // Remembers which main prompt is active (1 GetNext, 2 Next, 3 Arc) so the width
            // dialogue can jump back to it. It is 0 while the start point is being asked.
            int stepIntex = 0;

            CmdTextInputer = new CmdTextInputer(docEditor);
            PointInputer = new PointInputer(docEditor);

            // Holds the most recent arc built by an arc state before it is added. It is reassigned
            // for each new arc.
            Arc2d ArcOrLine = new Arc2d();

        // Start point prompt. A pick sets the start, a null option or a blank answer takes a
        // fallback point, and anything else asks again.
        GetStart:
            polyLineType = 0;
            stepIntex = 0;

            var createStep = createMethod.Steps[0];
            // Dynamic input uses coordinates for the start point. Every main prompt after it
            // switches to length-and-angle entry.
            PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
            var result = await PointInputer.Execute(createStep.Options);

            // Cancelling here is the only exit that returns directly, so the end step is skipped;
            // no segment exists yet.
            if (PointInputer.isCancelled)
            {
                Cancel();
                return;
            }

            if (result == null)
                goto end;
            else if (result.ValueX == null)
            {
                // In every state a typed number arrives as Option with ValueX null. At the start a
                // bare number is not accepted and the prompt repeats.
                if (int.TryParse(result.Option, out var layer))
                    goto GetStart;
                else if (result.Option == null)
                {
                    // A null option uses clones of the document's previous point as both the
                    // polyline start and the current end.
                    startPoint = docRt.Document.PrePoint.Clone();
                    firstPoint = docRt.Document.PrePoint.Clone();
                }
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    // A blank or single-space answer continues from the viewport's last end point
                    // instead.
                    startPoint = vportRt.LastEnd;
                    firstPoint = vportRt.LastEnd;
                }
                else
                {
                    // Any other keyword is rejected with a message, and the start prompt repeats.
                    commandCenter.WriteInfo("点无效。");
                    goto GetStart;
                }
            }
            else
            {
                // A picked point becomes both the fixed start and the moving current end.
                startPoint = result.ValueX;
                firstPoint = result.ValueX;
            }

        // Prompt that follows the start point. Undo also returns here when it leaves the polyline
        // with no segments.
        GetNext:
            stepIntex = 1;
            polyLineType = 0;

            createStep = createMethod.Steps[1];
            PointInputer.InputSystem.DynamicInput.SetInputLengthAngle();
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
            {
                // From here on, cancelling jumps to end instead of returning, so segments already
                // drawn are kept and the end step runs.
                goto end;
            }
            if (result == null)
                goto end;

            if (result.ValueX == null)
            {
                // A null option ends the command at this prompt, and so does a single space
                // further down.
                if (result.Option == null)
                    goto end;
                else if (result.Option.ToUpper() == "A")
                    goto Arc;
                else if (result.Option.ToUpper() == "L")
                {
                    CommandName = "L";
                    goto Line;
                }
                else if (result.Option.ToUpper() == "U")
                {
                    // With nothing drawn, undo only echoes the answer and a message. With segments
                    // present, it moves to the Next prompt without removing anything here.
                    if (Segments.Count == 0)
                    {
                        commandCenter.WriteInfo($"PLINE下一个点或[圆弧(A)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：{result.Option}");
                        commandCenter.WriteInfo("已放弃所有线段。");
                        goto GetNext;
                    }
                    goto Next;
                }
                else if (result.Option.ToUpper() == "W")
                {
                    // isWidth tells the width block whether this is the full-width dialogue (true)
                    // or the half-width one (false). The block chooses its steps by it and doubles
                    // half widths.
                    isWidth = true;
                    goto width;
                }
                else if (result.Option.ToUpper() == "H")
                {
                    isWidth = false;
                    goto width;
                }
                else if (result.Option.ToUpper() == " ")
                {
                    goto end;
                }
                else if (int.TryParse(result.Option, out var layer))
                {
                    // A typed number comes with a point in Extent, which becomes the line end; the
                    // number itself is not read here.
                    secondPoint = result.Extent as Vector2;
                    Line2d line = new Line2d();
                    line.Start = firstPoint;
                    line.End = secondPoint;
                    Segments.Add(line);
                    RecreateElement();
                    // The current end moves to the new vertex, so the next segment continues from
                    // it.
                    firstPoint = result.Extent as Vector2;
                    goto Next;
                }
                else
                {
                    commandCenter.WriteInfo("需要二维角点或选项关键字。");
                    goto GetNext;
                }
            }
            else
            {
                // A picked point closes a straight segment from the current end, and control moves
                // to the Next prompt.
                secondPoint = result.ValueX;
                Line2d line = new Line2d();
                line.Start = firstPoint;
                line.End = secondPoint;
                Segments.Add(line);
                RecreateElement();
                firstPoint = result.ValueX;
                goto Next;
            }

        // Main prompt once the polyline has begun. Besides the GetNext options it offers C, which
        // closes the polyline and ends the command.
        Next:
            polyLineType = 0;
            stepIntex = 2;

            createStep = createMethod.Steps[2];
            PointInputer.InputSystem.DynamicInput.SetInputLengthAngle();
            result = await PointInputer.Execute(createStep.Options);

            // CommandName is cleared after every answer here, so a value set on the way into the
            // Line state does not outlast the return to this prompt.
            CommandName = "";
            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (result.Option == null)
                    goto end;
                else if (result.Option.ToUpper() == "A")
                    goto Arc;
                else if (result.Option.ToUpper() == "C")
                {
                    //完成
                    CloseLine();
                    // CloseLine does the closing, and the command then finishes through end.
                    goto end;
                }
                else if (result.Option.ToUpper() == "L")
                {
                    CommandName = "L";
                    goto Line;
                }
                else if (result.Option.ToUpper() == "W")
                {
                    isWidth = true;
                    goto width;
                }
                else if (result.Option.ToUpper() == "H")
                {
                    isWidth = false;
                    goto width;
                }
                else if (result.Option.ToUpper() == "U")
                {
                    // With one segment, undo removes it through RemovePoint and goes back to
                    // GetNext. With more segments, it removes one and returns to the arc prompt or
                    // this prompt, depending on the type of the segment that is now last.
                    if (Segments.Count == 1)
                    {
                        commandCenter.WriteInfo($"PLINE下一个点或[圆弧(A)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：{result.Option}");
                        RemovePoint(); //undo
                        goto GetNext;
                    }
                    else
                    {
                        commandCenter.WriteInfo($"PLINE下一个点或[圆弧(A)/闭合(C)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：{result.Option}");
                        RemovePoint();
                        if (Segments[Segments.Count - 1] is Arc2d)
                        {
                            commandCenter.WriteInfo("指定圆弧的端点(按住Ctrl键以切换方向)或");
                            goto Arc;
                        }
                        else
                            goto Next;
                    }
                }
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    // A blank or space answer finishes the polyline as drawn.
                    goto end;
                }
                else if (int.TryParse(result.Option, out var layer))
                {
                    secondPoint = result.Extent as Vector2;
                    Line2d line = new Line2d();
                    line.Start = firstPoint;
                    line.End = secondPoint;
                    Segments.Add(line);
                    RecreateElement();
                    // firstPoint takes the new line's End, which is the same Extent point.
                    firstPoint = line.End;
                    goto Next;
                }
                else
                {
                    commandCenter.WriteInfo("需要二维角点或选项关键字。");
                    // Unknown keywords only print a message; the prompt repeats with the polyline
                    // unchanged.
                    goto Next;

                }
            }
            else
            {
                secondPoint = result.ValueX;
                Line2d line = new Line2d();
                line.Start = firstPoint;
                line.End = secondPoint;
                Segments.Add(line);
                RecreateElement();
                firstPoint = result.ValueX;
                goto Next;
            }

        // Arc mode. A pick, or a typed number with its Extent point, ends an arc that continues
        // from the previous segment. Keywords lead into the other arc constructions, and each of
        // them comes back here after adding its arc.
        Arc:
            stepIntex = 3;
            CommandName = "";

            polyLineType = PlineSegmentType.Arc;

            createStep = createMethod.Steps[3];
            PointInputer.InputSystem.DynamicInput.SetInputLengthAngle();
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (result.Option == null)
                    goto end;
                else if (result.Option.ToUpper() == "L")
                    goto Next;
                else if (result.Option.ToUpper() == "CL")
                {
                    CloseLine();
                    goto end;
                }
                else if (result.Option.ToUpper() == "W")
                {
                    isWidth = true;
                    goto width;
                }
                else if (result.Option.ToUpper() == "H")
                {
                    isWidth = false;
                    goto width;
                }
                else if (result.Option.ToUpper() == "U")
                {
                    // With no segments, undo only echoes. With one, it removes the arc through
                    // RemoveArcPoint and goes back to GetNext. With more, it removes one and stays
                    // in arc mode unless the segment that is now last is a line.
                    if (Segments.Count == 0)
                    {
                        commandCenter.WriteInfo($"PLINE[角度(A)/圆心(CE)/闭合(CL)/方向(D)/半宽(H)/直线(L)/半径(R)/第二个点(S)/放弃(U)/宽度(W)]：{result.Option}");
                        commandCenter.WriteInfo("已放弃所有线段。");
                        goto Arc;
                    }
                    else if (Segments.Count == 1)
                    {
                        commandCenter.WriteInfo($"PLINE[圆弧(A)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：{result.Option}");
                        RemoveArcPoint(); //undo
                        goto GetNext;
                    }
                    else
                    {
                        commandCenter.WriteInfo($"PLINE[角度(A)/圆心(CE)/闭合(CL)/方向(D)/半宽(H)/直线(L)/半径(R)/第二个点(S)/放弃(U)/宽度(W)]：{result.Option}");
                        RemoveArcPoint(); //undo
                        if (Segments[Segments.Count - 1] is Line2d)
                            goto Next;
                        commandCenter.WriteInfo("指定圆弧的端点(按住Ctrl键以切换方向)或");
                        goto Arc;
                    }
                }
                else if (result.Option.ToUpper() == "S")
                {
                    // S, CE, R, A and D each record their letter in CommandName and enter a
                    // separate construction that asks for more input before building the arc.
                    CommandName = "S";
                    goto Second;
                }
                else if (result.Option.ToUpper() == "CE")
                {
                    CommandName = "CE";
                    goto SetCenter;
                }
                else if (result.Option.ToUpper() == "R")
                {
                    CommandName = "R";
                    goto Radius;

                }
                else if (result.Option.ToUpper() == "A")
                {
                    CommandName = "A";
                    goto Angle;

                }
                else if (result.Option.ToUpper() == "D")
                {
                    CommandName = "D";
                    goto Direction;
                }
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    goto end;
                }
                else if (int.TryParse(result.Option, out var layer))
                {
                    // A typed 0 is ignored and the arc prompt repeats. Any other number uses the
                    // point in Extent as the arc end.
                    if (layer == 0)
                    {
                        goto Arc;
                    }
                    else
                    {
                        secondPoint = result.Extent as Vector2;
                        PlineSegment segment = new PlineSegment();
                        segment.Start = firstPoint;
                        segment.End = secondPoint;
                        Vector2 v;
                        // v fixes the incoming direction. With no segments it lies 5 units left of
                        // the start, so the direction from v to the start points along +X. After a
                        // line it is that line's Start. After an arc, GetVerticalpoint derives it
                        // from the arc's end, centre and start and the stored Angle.
                        if (Segments.Count == 0)
                            v = new Vector2(firstPoint.X - 5, firstPoint.Y);
                        else if(Segments.LastOrDefault().Type == Curve2dType.Arc2d)
                        {
                            var arc = Segments.LastOrDefault() as Arc2d;
                            v = GetVerticalpoint(arc.Endp, arc.Center, arc.Startp, Angle);
                        }
                        else
                            v = (Segments.LastOrDefault() as Line2d).Start;
                        // GetCircleBylinePoint is given v and the two chord ends. When it returns
                        // null, a straight line is added instead and the arc prompt repeats.
                        // Otherwise Item1 serves as the centre and Item3 is kept in Angle for the
                        // next tangent arc.
                        var circleV = Circle2d.GetCircleBylinePoint(v, segment.Start, segment.End);
                        if (circleV == null)
                        {
                            var line2d = new Line2d();
                            line2d.Start = firstPoint;
                            line2d.End = secondPoint;
                            Segments.Add(line2d);
                            RecreateElement();
                            firstPoint = line2d.End;
                            goto Arc;
                        }
                        Angle = circleV.Item3;
                        ArcOrLine = Arc2d.CreatePCE(firstPoint, circleV.Item1, secondPoint);
                        // The side of the chord on which v lies sets the direction: a positive
                        // PointLocationWithLine result makes the arc clockwise. The mid point is
                        // computed only after that, because GetMidPoint takes the final
                        // IsClockwise value.
                        if (GeoUtil.PointLocationWithLine(v, firstPoint, secondPoint) > 0)
                            ArcOrLine.IsClockwise = true;
                        ArcOrLine.Midp = ArcOrLine.GetMidPoint(ArcOrLine.IsClockwise);
                        Segments.Add(ArcOrLine);
                        RecreateElement();
                        firstPoint = ArcOrLine.Endp;
                        goto Arc;
                    }
                }
                else
                {
                    commandCenter.WriteInfo("需要二维角点或选项关键字。");
                    commandCenter.WriteInfo("指定圆弧的端点(按住Ctrl键以切换)或");
                    goto Arc;
                }
            }
            else
            {
                // Same construction for a picked end point. The reference point, circle lookup,
                // straight-line fallback and clockwise test match the typed-number path.
                secondPoint = result.ValueX;
                PlineSegment segment = new PlineSegment();
                segment.Start = firstPoint;
                segment.End = secondPoint;
                segment.Type = PlineSegmentType.Arc;
                Vector2 v;
                if (Segments.Count == 0)
                    v = new Vector2(firstPoint.X - 5, firstPoint.Y);
                else if (Segments.LastOrDefault().Type == Curve2dType.Arc2d)
                {
                    var arc = Segments.LastOrDefault() as Arc2d;
                    v = GetVerticalpoint(arc.Endp, arc.Center, arc.Startp, Angle);
                }
                else
                    v = (Segments.LastOrDefault() as Line2d).Start;

                var circle = Circle2d.GetCircleBylinePoint(v, segment.Start, segment.End);

                if (circle == null)
                {
                    var line = new Line2d();
                    line.Start = firstPoint;
                    line.End = secondPoint;
                    Segments.Add(line);
                    RecreateElement();
                    firstPoint = line.End;
                    goto Arc;
                }
                Angle = circle.Item3;
                // Here the clockwise flag is set inside the branch that creates the arc, giving
                // the same arc as the typed-number path, which sets it after creation.
                if (GeoUtil.PointLocationWithLine(v, firstPoint, secondPoint) > 0)
                {
                    ArcOrLine = Arc2d.CreatePCE(firstPoint, circle.Item1, secondPoint);
                    ArcOrLine.IsClockwise = true;
                }
                else
                    ArcOrLine = Arc2d.CreatePCE(firstPoint, circle.Item1, secondPoint);
                ArcOrLine.Midp = ArcOrLine.GetMidPoint(ArcOrLine.IsClockwise);
                Segments.Add(ArcOrLine);
                RecreateElement();
                firstPoint = ArcOrLine.Endp;
                goto Arc;
            }

        // Three-point arc, first asking for the point the arc passes through. It is stored in
        // secondPoint.
        Second:
            polyLineType = 0;

            createStep = createMethod.Steps[4];
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                // Option is read with ?. here, so a null option repeats the prompt instead of
                // reaching ToUpper.
                if (int.TryParse(result.Option, out var layer))
                    secondPoint = result.Extent as Vector2;
                else if (result.Option?.ToUpper() == " ")
                {
                    commandCenter.WriteInfo("二维点无效。");
                    goto Second;
                }
                else
                    goto Second;
            }
            else
                secondPoint = result.ValueX;

            // A middle point equal to the start under Vector2's == is rejected, and the prompt
            // asks again.
            if (secondPoint == firstPoint)
            {
                commandCenter.WriteInfo("输入点无效，请重新输入。");
                goto Second;

            }

        // End of the three-point arc. It must differ from both the start and the middle point.
        ThirdPoint:
            polyLineType = PlineSegmentType.Arc;

            createStep = createMethod.Steps[5];
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (int.TryParse(result.Option, out var layer))
                    threePoint = result.Extent as Vector2;
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    commandCenter.WriteInfo("二维点无效。");
                    goto ThirdPoint;
                }
                else
                    goto ThirdPoint;
            }
            else
                threePoint = result.ValueX;

            if (threePoint == firstPoint || threePoint == secondPoint)
            {
                commandCenter.WriteInfo("输入点无效，请重新输入。");
                goto ThirdPoint;

            }

            // CreateARC builds the arc through start, middle and end, and the end becomes the new
            // current point.
            ArcOrLine = Arc2d.CreateARC(firstPoint, secondPoint, threePoint);
            Segments.Add(ArcOrLine);
            RecreateElement();
            firstPoint = threePoint;
            goto Arc;

        // Centre option. The centre is stored in secondPoint, and control falls straight into
        // CenterEnd without a jump.
        SetCenter:

            polyLineType = 0;


            createStep = createMethod.Steps[6];
            result = await PointInputer.Execute(createStep.Options);


            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (int.TryParse(result.Option, out var layer))
                    secondPoint = result.Extent as Vector2;
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    commandCenter.WriteInfo("二维点无效。");
                    goto SetCenter;
                }
                else
                    goto SetCenter;
            }
            else
                secondPoint = result.ValueX;


        // With the centre known, this prompt asks for the end as a picked point or a typed angle.
        // A leads to the included angle (PCA) and L to the chord length (PCL).
        CenterEnd:
            polyLineType = PlineSegmentType.Arc;


            createStep = createMethod.Steps[7];
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (result.Option == null)
                    goto end;
                else if (result.Option.ToUpper() == "A")
                {
                    CommandName = "PCA";
                    goto CenterAngle;
                }
                else if (result.Option.ToUpper() == "L")
                {
                    CommandName = "PCL";
                    goto ArcChordLength3;
                }
                else if (int.TryParse(result.Option, out var layer))
                {
                    // A typed number is an angle in degrees about the centre. It is reduced with %
                    // 360 and then folded into -180..180, so 270 becomes -90 and -200 becomes 160.
                    layer = layer % 360;
                    // The radius is the distance from the start to the centre, and the end is
                    // placed at that distance.
                    var length = Vector2.Distance(firstPoint, secondPoint);
                    if (layer > 180)
                        layer = layer - 360;
                    if (layer < -180)
                        layer = layer + 360;
                    // Both branches place the end at the centre plus radius times (cos, sin) of
                    // the angle; the negative branch uses the absolute value and subtracts the
                    // sine, which gives the same point. With centre (0,0), start (10,0) and 270
                    // typed, the angle folds to -90 and the end is (0,-10).
                    if (layer > 0)
                    {
                        threePoint = new Vector2();
                        threePoint.X = secondPoint.X + length * Math.Cos((layer * Math.PI) / 180);
                        threePoint.Y = secondPoint.Y + length * Math.Sin((layer * Math.PI) / 180);
                    }
                    else
                    {
                        layer = Math.Abs(layer);
                        threePoint = new Vector2();
                        threePoint.X = secondPoint.X + length * Math.Cos((layer * Math.PI) / 180);
                        threePoint.Y = secondPoint.Y - length * Math.Sin((layer * Math.PI) / 180);
                    }
                }
                else
                {
                    commandCenter.WriteInfo("需要二维角点或选项关键字。");
                    goto CenterEnd;
                }

            }
            else
            {
                // A picked point only fixes the direction from the centre, and the end is placed
                // on that ray at the start's distance. Start (10,0), centre (0,0) and a pick at
                // (3,4) give direction (0.6,0.8) and end (6,8).
                var dx = secondPoint.X - firstPoint.X;
                var dy = secondPoint.Y - firstPoint.Y;
                var dist = Math.Sqrt(Math.Pow(dx, 2)+ Math.Pow(dy, 2));
                var normal = (result.ValueX - secondPoint).Normalize();
                threePoint = secondPoint + normal * dist;
            }

            // CreatePCE takes start, centre and end. CtrlShift then receives the arc with the
            // isCtrl flag, and its result is what gets added.
            ArcOrLine = Arc2d.CreatePCE(firstPoint, secondPoint, threePoint);
            ArcOrLine = CtrlShift(isCtrl, ArcOrLine);
            Segments.Add(ArcOrLine);
            RecreateElement();
            firstPoint = threePoint;
            goto Arc;

        // Radius option. A typed number goes into radius and clears secondPoint; a picked point is
        // kept in secondPoint so the radius can later be measured from the start to it.
        Radius:
            polyLineType = 0;

            createStep = createMethod.Steps[8];
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;

            if (result.ValueX == null)
            {
                if (int.TryParse(result.Option, out var layer))
                {
                    radius = layer;
                    secondPoint = null;
                }
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    commandCenter.WriteInfo("二维点无效。");
                    goto Radius;
                }
                else
                    goto Radius;

            }
            else
            {
                secondPoint = result.ValueX;
            }

        // End point for the radius arc. A switches to the ArcAngle path with CommandName PRA.
        ArcChordLength:

            polyLineType = PlineSegmentType.Arc;

            createStep = createMethod.Steps[9];
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (result.Option.ToUpper() == "A")
                {
                    CommandName = "PRA";
                    goto ArcAngle;
                }
                else if (int.TryParse(result.Option, out var layer))
                {
                    // A typed value must be shorter than the diameter: with radius 5, 9 is
                    // accepted and 10 is rejected with a message. The end itself still comes from
                    // Extent.
                    if (secondPoint != null)
                        radius = Vector2.Distance(firstPoint, secondPoint);
                    if (layer < (radius * 2))
                        threePoint = result.Extent as Vector2;
                    else
                    {
                        commandCenter.WriteInfo("输入长度大于最大弦长，请重新输入或按Ctrl键切换方向。");
                        goto ArcChordLength;
                    }
                }
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    commandCenter.WriteInfo("需要二维角点或选项关键字。");
                    goto ArcChordLength;
                }
                else
                    goto ArcChordLength;
            }
            else
                threePoint = result.ValueX;
            // CreatePER takes the numeric radius when a typed radius cleared secondPoint, and
            // otherwise the radius point.
            if (secondPoint == null)
                ArcOrLine = Arc2d.CreatePER(firstPoint, threePoint, radius);
            else
                ArcOrLine = Arc2d.CreatePER(firstPoint, threePoint, secondPoint);

            ArcOrLine = CtrlShift(isCtrl, ArcOrLine);
            Segments.Add(ArcOrLine);
            RecreateElement();
            firstPoint = threePoint;
            goto Arc;

        // Included angle option. A typed angle fills Angle and Angle1 and clears secondPoint; a
        // picked point is kept in secondPoint.
        Angle:

            polyLineType = 0;

            createStep = createMethod.Steps[10];
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (int.TryParse(result.Option, out var layer))
                {
                    layer = layer % 360;

                    // The typed angle is paired with its complement to 360, and the live cursor's
                    // side decides which of the two goes into Angle. Typing 90 with the cursor
                    // below the start gives Angle 270 and Angle1 90; with it above, Angle 90 and
                    // Angle1 270.
                    if (PointInputer?.InputP.Y < firstPoint.Y)
                    {
                        Angle = 360 - layer;
                        Angle1 = layer;
                    }
                    else
                    {
                        Angle = layer;
                        Angle1 = 360 - layer;
                    }
                    secondPoint = null;
                }
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    commandCenter.WriteInfo("二维点无效。");
                    goto Angle;
                }
                else
                    goto Angle;

            }
            else
            {
                secondPoint = result.ValueX;
            }

        // End point after the included angle. CE goes to ChordAngle (PAC) to give a centre, and R
        // goes to ArcAngle1 (PAR) to give a radius.
        ArcChordLength1:
            polyLineType = PlineSegmentType.Arc;

            createStep = createMethod.Steps[11];
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (result.Option.ToUpper() == "CE")
                {
                    CommandName = "PAC";
                    goto ChordAngle;
                }
                else if (result.Option.ToUpper() == "R")
                {
                    CommandName = "PAR";
                    goto ArcAngle1;
                }
                else if (int.TryParse(result.Option, out var layer))
                    threePoint = result.Extent as Vector2;
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    commandCenter.WriteInfo("需要二维角点或选项关键字。");
                    goto ArcChordLength1;
                }
                else
                    goto ArcChordLength1;
            }
            else
                threePoint = result.ValueX;

            // CreatePEA uses the typed Angle when secondPoint was cleared, and otherwise the
            // picked angle point.
            if (secondPoint == null)
                ArcOrLine = Arc2d.CreatePEA(firstPoint, threePoint, Angle);
            else
                ArcOrLine = Arc2d.CreatePEA(firstPoint, threePoint, secondPoint);

            ArcOrLine = CtrlShift(isCtrl, ArcOrLine);
            Segments.Add(ArcOrLine);
            RecreateElement();
            firstPoint = threePoint;
            goto Arc;

        // Direction option: the starting tangent is a typed angle, a blank answer that uses the
        // cursor, or a picked point kept in secondPoint.
        Direction:
            polyLineType = 0;

            createStep = createMethod.Steps[12];
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (int.TryParse(result.Option, out var layer))
                {
                    Angle = layer % 360;
                    // A typed angle is reduced modulo 360, and its sign then depends on the Extent
                    // point's side. Below the start, 90 becomes -90 and 270 becomes 90. Level or
                    // above, 270 becomes -90 and 90 stays 90.
                    if ((result.Extent as Vector2).Y < firstPoint.Y)
                    {
                        if (Angle > 0)
                        {
                            if (Angle > 180)
                                Angle = 360 - Angle;
                            else
                                Angle = -Angle;
                        }
                        else
                        {
                            if (Angle < -180)
                                Angle = -360 - Angle;
                            else
                                Angle = -Angle;
                        }
                    }
                    else
                    {
                        if (Angle > 0)
                        {
                            if (Angle > 180)
                                Angle = Angle - 360;
                            else
                                Angle = Angle;
                        }
                        else
                        {
                            if (Angle < -180)
                                Angle = 360 + Angle;
                            else
                                Angle = Angle;
                        }
                    }
                    secondPoint = null;
                }
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    var pt = (PointInputer?.InputP);
                    // A blank answer measures the direction from the start to the live cursor with
                    // Atan2, in degrees within -180..180, and then applies the same sign rule.
                    // Atan2 stays in that range, so only the sign change can happen: a cursor
                    // straight below gives -90, which becomes 90, and this branch never yields a
                    // negative angle.
                    Angle = Math.Atan2(pt.Y - firstPoint.Y, pt.X - firstPoint.X) * 180 / Math.PI;
                    if (pt.Y < firstPoint.Y)
                    {
                        if (Angle > 0)
                        {
                            if (Angle > 180)
                                Angle = 360 - Angle;
                            else
                                Angle = -Angle;
                        }
                        else
                        {
                            if (Angle < -180)
                                Angle = -360 - Angle;
                            else
                                Angle = -Angle;
                        }
                    }
                    else
                    {
                        if (Angle > 0)
                        {
                            if (Angle > 180)
                                Angle = Angle - 360;
                            else
                                Angle = Angle;
                        }
                        else
                        {
                            if (Angle < -180)
                                Angle = 360 + Angle;
                            else
                                Angle = Angle;
                        }
                    }
                    secondPoint = null;
                }
                else
                    goto Direction;

            }
            else
            {
                secondPoint = result.ValueX;
            }

        // End point for the direction arc. A typed number uses its Extent point, and blanks and
        // unknown answers ask again.
        ArcChordLength2:
            polyLineType = PlineSegmentType.Arc;

            createStep = createMethod.Steps[13];
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (int.TryParse(result.Option, out var layer))
                    threePoint = result.Extent as Vector2;
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    commandCenter.WriteInfo("二维点无效。");
                    goto ArcChordLength2;
                }
                else
                    goto ArcChordLength2;

            }
            else
            {
                threePoint = result.ValueX;

            }

            // CreatePED takes the typed or cursor-derived Angle when secondPoint was cleared, and
            // otherwise the picked direction point.
            if (secondPoint == null)
                ArcOrLine = Arc2d.CreatePED(firstPoint, threePoint, Angle);
            else
                ArcOrLine = Arc2d.CreatePED(firstPoint, threePoint, secondPoint);

            ArcOrLine = CtrlShift(isCtrl, ArcOrLine);
            Segments.Add(ArcOrLine);
            RecreateElement();
            firstPoint = threePoint;
            goto Arc;


        // Reached from CenterEnd with the centre in secondPoint. A typed included angle, reduced
        // modulo 360, or a picked point sets how far the arc runs.
        CenterAngle:

            createStep = createMethod.Steps[14];
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (int.TryParse(result.Option, out var layer))
                {
                    Angle = layer % 360;
                    threePoint = null;
                }
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    commandCenter.WriteInfo("二维点无效。");
                    goto CenterAngle;
                }
                else
                    goto CenterAngle;

            }
            else
                threePoint = result.ValueX;

            if (threePoint == null)
                ArcOrLine = Arc2d.CreatePCA(firstPoint, secondPoint, Angle);
            else
                ArcOrLine = Arc2d.CreatePCA(firstPoint, secondPoint, threePoint);

            ArcOrLine = CtrlShift(isCtrl, ArcOrLine);
            // threePoint is read from the arc's end after CtrlShift, so the next segment starts
            // where the added arc ends.
            threePoint = ArcOrLine.Endp;
            Segments.Add(ArcOrLine);
            RecreateElement();
            firstPoint = threePoint;
            goto Arc;

        // Chord length option for the centre path, with the centre still in secondPoint.
        ArcChordLength3:

            createStep = createMethod.Steps[15];
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (int.TryParse(result.Option, out var layer))
                {
                    Length = layer;
                    var P = Vector2.Distance(firstPoint, secondPoint);
                    // The chord may be at most twice the start-to-centre distance: with radius 5,
                    // 10 is accepted and 11 is rejected. A valid length clears threePoint so that
                    // CreatePCL uses Length.
                    if (Length > (2 * P))
                    {
                        commandCenter.WriteInfo("输入的弦长大于最大弦长，请重新输入或按Ctrl键切换方向。");
                        goto ArcChordLength3;
                    }
                    else
                        threePoint = null;
                }
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    commandCenter.WriteInfo("二维点无效。");
                    goto ArcChordLength3;
                }
                else
                    goto ArcChordLength3;
            }
            else
                threePoint = result.ValueX;

            if (threePoint == null)
                ArcOrLine = Arc2d.CreatePCL(firstPoint, secondPoint, Length);
            else
                ArcOrLine = Arc2d.CreatePCL(firstPoint, secondPoint, threePoint);

            // Here the end is read from the arc as CreatePCL built it, before CtrlShift runs.
            threePoint = ArcOrLine.Endp;
            ArcOrLine = CtrlShift(isCtrl, ArcOrLine);
            Segments.Add(ArcOrLine);
            RecreateElement();
            firstPoint = threePoint;
            goto Arc;

        // Included angle for the radius path (PRA). A typed value goes into Angle1 and a picked
        // point into threePoint, and control then falls into ChordDirection.
        ArcAngle:
            polyLineType = 0;

            createStep = createMethod.Steps[16];
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (int.TryParse(result.Option, out var layer))
                {
                    Angle1 = layer % 360;
                    // The typed angle is kept when the Extent point is below the start and
                    // otherwise replaced by 360 minus it, so 90 typed above the start is stored as
                    // 270.
                    if ((result.Extent as Vector2).Y < firstPoint.Y)
                        Angle1 = Angle1;
                    else
                        Angle1 = 360 - Angle1;
                    threePoint = null;
                }
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    commandCenter.WriteInfo("二维点无效。");
                    goto ArcAngle;
                }
                else
                    goto ArcAngle;
            }
            else
                threePoint = result.ValueX;

        // Chord direction for the arcs reached from ArcAngle and ArcAngle1. It is a typed angle, a
        // blank answer that measures from the start to the cursor, or a picked point in
        // fourthpoint.
        ChordDirection:
            polyLineType = PlineSegmentType.Arc;

            createStep = createMethod.Steps[17];
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (int.TryParse(result.Option, out var layer))
                {
                    chordAngle = layer % 360;
                    fourthpoint = null;
                }
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    var pt = PointInputer?.InputP;
                    chordAngle = Math.Atan2(pt.Y - firstPoint.Y, pt.X - firstPoint.X) * 180 / Math.PI;
                    fourthpoint = null;
                }
                else
                    goto ChordDirection;
            }
            else
                fourthpoint = result.ValueX;

            // fourthpoint tells a typed direction from a picked one. When it is null and
            // secondPoint holds a picked radius point, the radius is measured from the start to it.
            if (fourthpoint == null)
            {
                if (secondPoint == null)
                    ArcOrLine = Arc2d.CreatePRA(firstPoint, radius, Angle1, chordAngle);
                else if (CommandName == "PRA")
                    ArcOrLine = Arc2d.CreatePRA(firstPoint, Vector2.Distance(firstPoint, secondPoint), Angle1, chordAngle);
            }
            else
            {
                // With a picked direction, the all-points overload is used when secondPoint and
                // threePoint both hold picks. Otherwise the numeric radius and Angle1 are combined
                // with the picked direction point.
                if (secondPoint != null && threePoint != null && fourthpoint != null)
                    ArcOrLine = Arc2d.CreatePRA(firstPoint, threePoint, secondPoint, fourthpoint);
                else
                    ArcOrLine = Arc2d.CreatePRA(firstPoint, radius, Angle1, fourthpoint);
            }
            // The result passes through CtrlShift before it is added, and firstPoint then takes
            // the added arc's end.
            ArcOrLine = CtrlShift(isCtrl, ArcOrLine);
            Segments.Add(ArcOrLine);
            RecreateElement();
            firstPoint = ArcOrLine.Endp;
            goto Arc;

        // Centre option after an included angle (PAC). The picked or Extent point is the centre
        // and is stored in threePoint.
        ChordAngle:
            polyLineType = PlineSegmentType.Arc;

            createStep = createMethod.Steps[18];
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (int.TryParse(result.Option, out var layer))
                    threePoint = result.Extent as Vector2;
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    commandCenter.WriteInfo("二维点无效。");
                    goto ChordAngle;
                }
                else
                    goto ChordAngle;
            }
            else
                threePoint = result.ValueX;

            if (secondPoint != null)
            {
                // When the angle was picked, it is recomputed from the start to that point in
                // degrees and moved into 0..360 by adding 360 below the start, so a point straight
                // below gives -90, stored as 270. After a typed angle, Angle keeps what the Angle
                // state set.
                Angle = Math.Atan2(secondPoint.Y - firstPoint.Y, secondPoint.X - firstPoint.X) * 180 / Math.PI;
                if (secondPoint.Y < firstPoint.Y)
                    Angle = (360 + Angle);
            }
            // CreatePCA gets start, centre and angle, and this path applies no CtrlShift.
            ArcOrLine = Arc2d.CreatePCA(firstPoint, threePoint, Angle);
            Segments.Add(ArcOrLine);
            RecreateElement();
            firstPoint = ArcOrLine.Endp;
            goto Arc;

        // Radius option after an included angle (PAR). A typed radius clears threePoint, a picked
        // point goes into threePoint, and both continue to ChordDirection.
        ArcAngle1:
            polyLineType = 0;

            createStep = createMethod.Steps[19];
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (int.TryParse(result.Option, out var layer))
                {
                    radius = layer;
                    threePoint = null;
                    goto ChordDirection;
                }
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    commandCenter.WriteInfo("二维点无效。");
                    goto ArcAngle1;
                }
                else
                    goto ArcAngle1;
            }
            else
                threePoint = result.ValueX;
            goto ChordDirection;

        // Length option. A typed length extends the polyline along the current direction. A picked
        // point is only stored in secondPoint, and the flow returns to Next without adding a
        // segment.
        Line:
            polyLineType = 0;

            createStep = createMethod.Steps[20];
            result = await PointInputer.Execute(createStep.Options);

            if (PointInputer.isCancelled)
                goto end;
            else if (result.ValueX == null)
            {
                if (int.TryParse(result.Option, out var layer))
                {
                    Line2d line2d = new Line2d();
                    line2d.Start = firstPoint;
                    // With no segments yet, the direction is vportRt.CreateNormalize when the
                    // active element set already holds elements and that vector is set; otherwise
                    // it is +X, so typing 10 from (2,3) gives (12,3).
                    if (Segments.Count == 0)
                    {
                        if (vportRt.ActiveElementSet.Elements.Count > 0)
                        {
                            if (vportRt.CreateNormalize != null)
                                line2d.End = firstPoint + layer * vportRt.CreateNormalize;
                            else
                                line2d.End = new Vector2(firstPoint.X + layer, firstPoint.Y);
                        }
                        else
                            line2d.End = new Vector2(firstPoint.X + layer, firstPoint.Y);
                    }
                    else
                    {//有线段
                        Vector2 normal = new Vector2();
                        if (Segments[Segments.Count - 1] is Line2d)
                        {//如果前一段是直线
                            var lastLine = Segments[Segments.Count - 1] as Line2d;
                            // After a line the direction is that line's unit vector: for a last
                            // line from (0,0) to (3,4) and 10 typed, the new end is the current
                            // end plus (6,8).
                            normal = (lastLine.End - lastLine.Start).Normalize();
                            line2d.End = firstPoint + layer * normal;//正切方向的下一个点
                        }
                        else
                        {//如果前一段是圆弧
                            var lastArc = Segments[Segments.Count - 1] as Arc2d;
                            // After an arc, Arc2d.ArcTangential gives the direction, with true
                            // passed exactly when the arc is clockwise.
                            if (lastArc.IsClockwise)
                                normal = Arc2d.ArcTangential(lastArc, true);
                            else
                                normal = Arc2d.ArcTangential(lastArc, false);
                            line2d.End = firstPoint + layer * normal;
                        }
                    }

                    Segments.Add(line2d);
                    RecreateElement();
                    firstPoint = line2d.End;
                    // The line is added like any other segment, and control returns to the Next
                    // prompt rather than staying in length mode.
                    goto Next;
                }
                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                {
                    commandCenter.WriteInfo("二维点无效。");
                    goto Line;
                }
                else
                    goto Line;
            }
            else
            {
                secondPoint = result.ValueX;//下一点
            }
            goto Next;


        // Width dialogue shared by W and H. Steps 21 and 22 ask for full start and end widths, and
        // steps 23 and 24 for half widths. A typed number is used as the width, a picked point
        // counts as 0, and any other answer repeats the prompt.
        width:
            var step = createMethod.Steps[21];
            if (!isWidth)
                step = createMethod.Steps[23];
            result = await PointInputer.Execute(step.Options);

            if (PointInputer.isCancelled)
                goto end;
            if (result.ValueX == null)
            {
                if (!int.TryParse(result.Option, out var layer))
                    goto width;
                else
                    startWidth = layer;
            }
            else
            {
                startWidth = 0;
            }
        // The end width is asked the same way, separately from the start width.
        width1:
            step = createMethod.Steps[22];
            if (!isWidth)
                step = createMethod.Steps[24];
            result = await PointInputer.Execute(step.Options);
            if (PointInputer.isCancelled)
                goto end;

            if (result.ValueX == null)
            {
                if (!int.TryParse(result.Option, out var layer))
                    goto width1;
                else
                    endWidth = layer;
            }
            else
            {
                endWidth = 0;
            }

            // Half widths are doubled before they are stored, so H with 2 and 3 adds the pair (4,
            // 6).
            if (!isWidth)//半宽
                LineWidths.Add((startWidth*2, endWidth * 2));
            else
                LineWidths.Add((startWidth, endWidth));
            // Resetting here keeps one dialogue's values from carrying into the next.
            startWidth = 0;
            endWidth = 0;
            // Returns to the prompt that opened the dialogue. Only GetNext, Next and Arc jump to
            // width, and they set 1, 2 and 3; any other value would fall through into end.
            switch (stepIntex)
            {
                case 1:
                    goto GetNext;
                case 2:
                    goto Next;
                case 3:
                    goto Arc;
            }

        // Finishing step, reached by every exit except cancelling the start prompt. When no
        // segment remains it does nothing.
        end:

            if (Segments.Count > 0)
            {
                // When the viewport's global offset is on and the polyline's curves are not empty,
                // PolyLine is replaced by the result of OffsetApi.makeOffsetPolyline, using the
                // global offset length.
                if(ViewportRuntime.IsGlobalOffSet && CurrentPoly.PolyLine.Curve2ds.Count > 0)
                {
                    CurrentPoly.PolyLine = AlbeDor.MathLib.Offset.OffsetApi.makeOffsetPolyline(CurrentPoly.PolyLine, true, ViewportRuntime.GlobalOffSetLength);
                }
               // SetLastNormalize receives false and a list built from Segments.Clone().
               SetLastNormalize(false, Segments.Clone().ToList());
            }

        }


    }
}
