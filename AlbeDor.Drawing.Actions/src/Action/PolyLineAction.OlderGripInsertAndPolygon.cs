/*
 * Adds vertices to a polyline through a hovered grip, and runs a step-by-step prompt that builds a
 * regular polygon. ColdGripAction reads the hovered grips and, for each one on an LcPolyLine, asks
 * for a point and edits the polyline's segment list in place: it splits, prepends or extends a
 * line segment, depending on whether the grip is a mid, start or end grip. Start walks a
 * label-and-goto state machine: first the side count, then either a center with an inscribed or
 * circumscribed radius, or two edge endpoints. Each branch fills Segments before CreatePolygon
 * runs. Both methods wrap their prompts in StartCreating and EndCreating, and Start also switches
 * orthogonal mode off and later restores the saved value.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AlbeDor.Runtime;
using Arithmetic = System.Numerics;
using AlbeDor.MathLib;

namespace AlbeDor.Drawing.Actions.Action
{
    public partial class PolyLineAction : Curve2dAction
    {
         /// <summary>
        /// 冷抓操作
        /// </summary>
        /// <returns></returns>
        public async override void ColdGripAction()
        {
            // HoveredGrips may be null, and the null-conditional Count skips the whole block in
            // that case as well as when the collection is empty.
            var HoverGrips = vportRt.HoveredGrips;
            if (HoverGrips?.Count > 0)
            {
                // Each hovered grip on a polyline gets its own prompt in turn, so several hovered
                // grips mean several vertex insertions in a row, each awaited before the next.
                for (int i = 0; i < HoverGrips.Length; i++)
                {
                    ControlGrip controlGrip = HoverGrips[i];
                    // Grips on other element types are passed over without starting a command.
                    if (controlGrip!=null&&controlGrip.Element is LcPolyLine)
                    {
                        await this.StartCreating();
                        LcPolyLine polyLine = controlGrip.Element as LcPolyLine;
                        // Here the second argument is null, unlike the single-argument constructor
                        // used by Start.
                        PointInputer = new PointInputer(this.docEditor, null);
                        // The grip name picks the edit, and the checks run in this order, so a
                        // name matching "Mid" never reaches the start or end branches. A name
                        // matching none of the three leaves the polyline unchanged but still ends
                        // the command and reselects the element.
                        if (controlGrip.Name.Contains("Mid"))
                        {
                            // Only line segments are edited. If the segment at the grip index is
                            // an arc, the as-cast gives null and no point is asked for.
                            Line2d lineSeg = (controlGrip.Element as LcPolyLine).Curve2ds[controlGrip.Index] as Line2d;
                            if (lineSeg != null)
                            {
                                // Clones of the mid point and both endpoints are kept in the
                                // insert-base fields while the prompt is open, and they are reset
                                // to null once the edit finishes.
                                insertBaseP = lineSeg.Mid.Clone();
                                insertBaseSP = lineSeg.Start.Clone();
                                insertBaseEP = lineSeg.End.Clone();
                                var InputResult = await PointInputer.Execute("指定新顶点：");
                                if (PointInputer.isCancelled)
                                {
                                    Cancel();
                                    return;
                                }
                                else
                                {
                                    // If no point is given, for example when an option is typed
                                    // instead, the segment is left unchanged.
                                    if (InputResult.ValueX != null)
                                    {
                                        Vector2 newV = (Vector2)InputResult.ValueX;
                                        // This splits the segment. With segment i running from A
                                        // to B and new point P, segment i is shortened to A→P and
                                        // the new P→B segment goes right after it at i+1. A
                                        // polyline with segments 0..2 and a mid grip on 1 ends up
                                        // with four segments, and the old segment 2 moves to index
                                        // 3.
                                        Line2d line2d = new Line2d(newV.Clone(), insertBaseEP);
                                        ((controlGrip.Element as LcPolyLine).Curve2ds[controlGrip.Index] as Line2d).End = newV.Clone();
                                        polyLine.Curve2ds.Insert(controlGrip.Index+1, line2d);
                                    }
                                }
                            }
                        }
                        else if (controlGrip.Name.Contains("Start"))
                        {
                            Line2d lineSeg = (controlGrip.Element as LcPolyLine).Curve2ds[controlGrip.Index] as Line2d;
                            if (lineSeg != null)
                            {
                                // A start grip keeps the segment's old start as the fixed end of
                                // the new segment.
                                insertBaseP = lineSeg.Start.Clone();
                                var InputResult = await PointInputer.Execute("指定新顶点：");
                                if (PointInputer.isCancelled)
                                {
                                    Cancel();
                                    return;
                                }
                                else
                                {
                                    if (InputResult!=null&&InputResult.ValueX != null)
                                    {
                                        Vector2 newV = (Vector2)InputResult.ValueX;
                                        Line2d line2d;
                                        // Index 0 is the first vertex of the polyline, which has
                                        // no segment before it, so it is handled as an extension
                                        // rather than a split.
                                        if (controlGrip.Index!=0)
                                        {
                                             // For an inner start grip with segment i from A to B
                                             // and point P, the new A→P segment takes index i and
                                             // the old segment, now P→B, moves to i+1, so P
                                             // becomes a vertex between A and B.
                                             line2d = new Line2d(insertBaseP, newV.Clone());
                                            (polyLine.Curve2ds[controlGrip.Index] as Line2d).Start = newV.Clone();
                                        }
                                        else
                                        {
                                             // For the first vertex, the new P→A segment is
                                             // inserted at 0 and the existing first segment is not
                                             // touched, so the polyline now begins at P.
                                             line2d = new Line2d(newV.Clone(), insertBaseP);
                                        }
                                        
                                        // Both cases insert at the grip index, which moves the
                                        // grip's segment and every later one up by one.
                                        polyLine.Curve2ds.Insert(controlGrip.Index, line2d);
                                    }
                                }
                            }
                        }
                        else if (controlGrip.Name.Contains("End"))
                        {
                            Line2d lineSeg = (controlGrip.Element as LcPolyLine).Curve2ds[controlGrip.Index] as Line2d;
                            if (lineSeg != null)
                            {
                                // An end grip fixes the segment's old end, and the new segment
                                // runs from there to the picked point.
                                insertBaseP = lineSeg.End.Clone();
                                var InputResult = await PointInputer.Execute("指定新顶点：");

                                if (PointInputer.isCancelled)
                                {
                                    Cancel();
                                    return;
                                }
                                else
                                {
                                    if (InputResult != null && InputResult.ValueX != null)
                                    {
                                        Vector2 newV = (Vector2)InputResult.ValueX;
                                        // The grip's own segment is not changed; only the
                                        // following segment, if it is a line, is re-started at the
                                        // new point.
                                        Line2d line2d = new Line2d(insertBaseP, newV.Clone());

                                        int startIndex = controlGrip.Index + 1;
                                        // Past the last segment of a closed polyline the index
                                        // wraps to 0, so segment 0 is re-started at P and the new
                                        // segment is inserted at 0. An open polyline has no segment
                                        // that follows, so the new segment is appended and extends
                                        // its end: with segments 0..3 and a grip on 3, it becomes
                                        // segment 4. An arc that follows is left as is.
                                        if (startIndex >= polyLine.Curve2ds.Count && polyLine.IsClosed)
                                        {
                                            startIndex = 0;
                                        }
                                        if (startIndex >= polyLine.Curve2ds.Count)
                                        {
                                            polyLine.Curve2ds.Insert(startIndex, line2d);
                                        }
                                        else if (polyLine.Curve2ds[startIndex] is Line2d nextLine)
                                        {
                                            nextLine.Start = newV.Clone();
                                            polyLine.Curve2ds.Insert(startIndex, line2d);
                                        }
                                    }
                                }
                            }
                        }
                        // The insert-base fields are cleared after every polyline grip, whether or
                        // not a segment was inserted.
                        insertBaseP = null;
                        insertBaseSP = null;
                        insertBaseEP = null;
                        this.EndCreating();
                        // The edited polyline is selected again once its creation session has
                        // ended.
                        this.docRt.Action.SelectElements(this.docEditor, new List<LcElement>(1) { controlGrip.Element});
                        polyLine = null;
                    }
                    controlGrip = null;
                }
            }

        }

        /// <summary>
        /// 一键启动
        /// </summary>
        /// <returns></returns>
        public async override void Start()
        {
            // The current orthogonal setting is saved so it can be put back at the end; it stays
            // off while the polygon points are picked.
            bool orth = ViewportRuntime.IsOrthogonality;
            if (ViewportRuntime.IsOrthogonality is true)
            {
                ViewportRuntime.IsOrthogonality = false;
            }
            this.Polygon = 1;
            // 创建输入类
            PointInputer = new PointInputer(this.docEditor);
            CmdTextInputer = new CmdTextInputer(this.docEditor);

            // Everything from here to the End label runs inside one creation session, and the goto
            // loops below never call StartCreating again.
            await this.StartCreating();
        Start:
            //获取正多段线边数
            LcCreateMethod createPolygonMethod = CreateMethods[2];
            polyLineType = LcPolyLine.PlineSegmentType.Line;
            _methodName = createPolygonMethod.Name;
            var Step1 = createPolygonMethod.Steps[0];
            // The prompt shows the current Sides in angle brackets as its default.
            var sidesResult = await CmdTextInputer.Execute(Step1.Options+"<"+Sides+">：") ;
            if (CmdTextInputer.isCancelled)
            {
                Cancel();
                return;
            }
            else
            {
                if (sidesResult.ValueX != null)
                {
                    // Text that does not parse as an integer, including an empty entry, skips this
                    // block, so Sides keeps its previous value and the command goes on to the
                    // center prompt. For example, "6" sets six sides, "2" or "2000" prints the
                    // range message and asks again, and "abc" keeps the old count.
                    if (int.TryParse(sidesResult.ValueX, out int num))
                    {
                        if (num >= 3 && num <= 1024)
                        {
                            Sides = num;
                        }
                        else if (num < 3 || num > 1024)
                        {
                            // The jump re-enters at the Start label, which reads the method again
                            // and asks for the count again.
                            PointInputer.WriteInfo("需要3和1024之间的整数！");
                            goto Start;
                        }
                        else if(sidesResult.ValueX == "")
                        {

                        }
                        else
                        {
                            PointInputer.WriteInfo("无效命令！");
                            goto Start;
                        }
                    }
                }
                else
                {
                    PointInputer.WriteInfo("无效命令！");
                    goto Start;
                }
            }
        RegionCenter:

            //指定多边形中心点
            var Step2 = createPolygonMethod.Steps[1];
            // A picked point leads to the radius choice, and a typed keyword is checked below.
            var centerP = await PointInputer.Execute(Step2.Options);
            if (PointInputer.isCancelled)
            {
                Cancel();
                return;
            }
            else
            {
                if (centerP.ValueX == null)
                {
                    // An empty option with no point is rejected and the center prompt repeats.
                    if (centerP.Option == "")
                    {
                        PointInputer.WriteInfo("需要点或选项关键字。");
                        goto RegionCenter;
                    }
                    else if (centerP.Option.ToUpper() == "E")
                    {
                        // "E" in either case switches to defining the polygon by one edge instead
                        // of by a center.
                        goto RegionEdgeCenter;
                    }
                    else if (centerP.Option.ToUpper() != "E")
                    {
                        PointInputer.WriteInfo("无效命令！");
                        goto RegionCenter;
                    }
                    else
                    {
                        goto RegionCenter;
                    }
                }
                else
                {
                    if (centerP.ValueX!=null)
                    {
                        // Center is set only on this path; the edge branch never reads it.
                        Center = (Vector2)centerP.ValueX;
                    }
                    goto InCircleRadius;
                }
            }
        RegionEdgeCenter:
            //  E - 指定正多边形边的第一个端点与第二个端点(边)
            var Step3 = createPolygonMethod.Steps[2];
            var edgeP = await PointInputer.Execute(Step3.Options);
            if (PointInputer.isCancelled)
            {
                Cancel();
                return;
            }
            else
            {
                if (edgeP.ValueX == null)
                {
                    PointInputer.WriteInfo("无效命令！");
                    goto RegionEdgeCenter;
                }
                else
                {
                    if (edgeP.ValueX != null)
                    {
                        // The first endpoint is stored, and the second is asked for under its own
                        // label so that an invalid second input repeats only that step.
                        firstPoint = (Vector2)edgeP.ValueX;

                    }
                RegionEdgeCenterDrawS:

                    var Step3_1 = createPolygonMethod.Steps[3];
                    var edgeP_2 = await PointInputer.Execute(Step3_1.Options);

                    // Here a null result also cancels the whole command, unlike at the first
                    // endpoint.
                    if (PointInputer.isCancelled||edgeP_2==null)
                    {
                        Cancel();
                        return;
                    }
                    else
                    {
                        if (edgeP_2.ValueX == null)
                        {
                            PointInputer.WriteInfo("无效命令！");
                            goto RegionEdgeCenterDrawS;
                        }
                        else
                        {
                            if (edgeP_2.ValueX != null)
                            {
                                secondPoint = (Vector2)edgeP_2.ValueX;
                                // The whole polygon is derived from the side count and the two
                                // edge endpoints, and control then jumps straight to End, past the
                                // radius steps.
                                Segments = Polygon2d.CreateSide(Sides, firstPoint, secondPoint).ToLcList();
                            }
                        }
                        goto End;
                    }
                }
            }
        InCircleRadius:
            var Step4 = createPolygonMethod.Steps[4];
            // An empty InCircle is treated as "I", so the first run defaults to the inscribed
            // choice and later runs default to the last choice made.
            if (InCircle=="")
            {
                InCircle = "I";
            }
            var CmdResult2 = await CmdTextInputer.Execute(Step4.Options + "<" + InCircle + ">:");

            if (CmdTextInputer.isCancelled)
            {
                Cancel();
                return;
            }
            else
            {
                if (CmdResult2.ValueX != null)
                {
                    // Only "C", in either case, chooses the circumscribed radius. The next
                    // condition holds for any other non-null text, so everything else, including
                    // empty input, takes the inscribed path.
                    if (CmdResult2.ValueX.ToUpper() == "C")
                    {
                        InCircle = "C";
                        goto CircumcircleRadius;
                    }
                    else if (CmdResult2.ValueX.ToUpper() == "I" || CmdResult2.ValueX == "" || CmdResult2.ValueX != null)
                    {
                        InCircle = "I";
                        goto InCirclePoint;
                    }
                    else
                    {
                        PointInputer.WriteInfo("无效命令！");
                        goto InCircleRadius;
                    }
                }
                else
                {
                    PointInputer.WriteInfo("无效命令！");
                    goto InCircleRadius;
                }
            }

        CircumcircleRadius:
            // 外接圆半径
            var Step5 = createPolygonMethod.Steps[5];
            // Both radius steps accept either a typed number, which arrives as the option text, or
            // a picked point.
            var centerPoint = await PointInputer.Execute(Step5.Options);
            if (PointInputer.isCancelled)
            {
                Cancel();
                return;
            }
            else
            {
                if (centerPoint.ValueX == null)
                {
                    // A typed value must parse as a double above zero. "25" gives radius 25, "0"
                    // or "-3" prints the message and asks again, and non-numeric text is rejected
                    // as invalid.
                    if (double.TryParse(centerPoint.Option, out double num))
                    {
                        if (num > 0.0)
                        {
                            radius = num;
                            Segments = Polygon2d.CCRreateCenter(Sides, Center, radius).ToLcList();
                        }
                        else if (num <= 0.0)
                        {
                            PointInputer.WriteInfo("值必须非0且正！");
                            goto CircumcircleRadius;
                        }
                        else
                        {

                        }
                    }
                    else
                    {
                        PointInputer.WriteInfo("无效命令！");
                        goto CircumcircleRadius;
                    }

                }
                else
                {
                    if (centerPoint.ValueX != null)
                    {
                        secondPoint = (Vector2)centerPoint.ValueX;
                        // A picked point sets the radius to its distance from Center, so Center
                        // (0,0) and point (3,4) give radius 5; the point itself is also passed to
                        // the builder.
                        radius = Vector2.Distance(Center, secondPoint);
                        Segments = Polygon2d.CCreateCenter(Sides, Center, radius,secondPoint).ToLcList();

                    }
                }
                goto End;
            }
        InCirclePoint:
            //多边形与内切圆的距离
            var Step6 = createPolygonMethod.Steps[5];
            var centerPoint1 = await PointInputer.Execute(Step6.Options);
            if (PointInputer.isCancelled||centerPoint1==null)
            {
                Cancel();
                return;
            }
            else
            {
                if (centerPoint1.ValueX == null)
                {
                    if (double.TryParse(centerPoint1.Option, out double num))
                    {
                        if (num > 0.0)
                        {
                            radius = num;
                            // A typed radius goes to the inscribed builder without a point, while
                            // a picked point goes to ICreateCenter below together with that point.
                            Segments = Polygon2d.ICRreateCenter(Sides, Center, radius).ToLcList();
                        }
                        else if (num <= 0.0)
                        {
                            PointInputer.WriteInfo("值必须非0且正！");
                            goto InCirclePoint;
                        }
                        else
                        {

                        }
                    }
                    else
                    {
                        PointInputer.WriteInfo("无效命令！");
                        goto InCirclePoint;
                    }

                }
                else
                {
                    if (centerPoint1.ValueX != null)
                    {
                        secondPoint = (Vector2)centerPoint1.ValueX;
                        radius = Vector2.Distance(Center, secondPoint);
                        // After this, the branch falls through into End without a jump.
                        Segments = Polygon2d.ICreateCenter(Sides, Center, radius,secondPoint).ToLcList();

                    }
                }
            }

        // Each completed branch arrives here with Segments filled by one of the Polygon2d builders
        // through ToLcList, and that list is passed to CreatePolygon.
        End:

            CreatePolygon(Segments);
            PointInputer = null;
            this.EndCreating();
            // Orthogonal mode goes back to the value saved at the start, whether it was on or off
            // then.
            ViewportRuntime.IsOrthogonality = orth;
        }
    }
}
