/*
 * Runs an interactive corner command on a viewport. The user picks two straight edges, types a
 * radius, and the edges are trimmed or extended to meet, with a tangent arc between them when the
 * radius is positive. Each edge can be a standalone line, a segment of a polyline, or a direct
 * component that allows it. Chamfer drives the flow through awaited prompts and works on cloned
 * Line2d copies of the picked segments, writing back to the document elements only at the end. Two
 * lines get a separate arc element, and segments of one polyline are edited in place. Different
 * elements are merged into one polyline, or, for direct components, merged or trimmed through the
 * static helpers. StartAction and EndAction bracket each run, and every path out of the prompt
 * loops reaches EndAction.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Holds the current picks in instance fields, so one instance serves one Chamfer run at a
    /// time; both picks are reset to null when the run ends.
    /// </summary>
    public class ChamferAction : ViewPortRtAction
    {
        public static string CommandName;

        /// <summary>
        /// Prompt definitions for the command. The static constructor fills only slot 0, whose
        /// three steps are the first pick, the second pick and the radius, and Chamfer reads only
        /// that slot.
        /// </summary>
        public static LcCreateMethod[] CreateMethods;

        static ChamferAction()
        {
            CreateMethods = new LcCreateMethod[5];
            CreateMethods[0] = new LcCreateMethod(){ Name = "倒角", Description = "倒角", Steps = new LcCreateStep[]{
                    new LcCreateStep() { Name = "Step0", Options = "选择一条直线: " },
                    new LcCreateStep() { Name = "Step1", Options = "选择第二条直线: " },
                    new LcCreateStep() { Name = "Step2", Options = "请输入倒角半径: " },
                },
            };
        }



        private ElementInputerOnce ElementInputerOnce { get; set; }
        private CmdTextInputer TextInputer { get; set; }

        /// <summary>
        /// First accepted pick of the current run, set after the first prompt and cleared at the
        /// exit label together with nextLcElement.
        /// </summary>
        LcElement selectedElement;
        LcElement nextLcElement;

        public ChamferAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        public ChamferAction()
        {

        }



        /// <summary>
        /// Fluent setter, so a caller can create the action and bind it to a viewport in one
        /// expression before calling Chamfer.
        /// </summary>
        public ChamferAction SetViewport(ViewportRuntime vportRt)
        {
            base.SetViewPort(vportRt);
            return this;
        }

        /// <summary>
        /// When noArc is true, the radius prompt is skipped and no arc is made, so the edges meet in
        /// a sharp corner. A radius of 0 typed at the prompt sets noArc in the same way.
        /// </summary>
        public async void Chamfer(string[] args, bool noArc = false)
        {
            // Records the command name and starts the base action; the EndAction call at the exit
            // label undoes the viewport state set for this run.
            StartAction("Chamfer");
            //选择一条直线现在支持多段线，选中某个多段线中的某一条直线。（需要计算选中点距离哪一条【线段】最近）
            //选择第二条直线现在支持多段线，选中某个多段线中的某一条直线。（需要计算选中点距离哪一条【线段】最近）
            LcCreateMethod curMethod = CreateMethods[0];
            Vector2 inputP2;
            // Fresh inputers are created for every run and bound to the current document editor.
            this.ElementInputerOnce = new ElementInputerOnce(this.docEditor);
            this.TextInputer = new CmdTextInputer(this.docEditor);
            // A single arc instance is filled in by the radius step and later inserted by
            // whichever write-back branch runs, either as is, cloned or reversed; it stays unset
            // when noArc is true.
            Arc2d arc = new Arc2d();
            // The outer loop only repeats the first pick; once a first element is accepted, the
            // break after the inner loop ends the command whatever the inner loop did.
            while (true)
            {
                var step = curMethod.Steps[0];
                this.ElementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                var inputResult = await ElementInputerOnce.Execute(step.Options);
                // Cancelling the first pick leaves through the exit label without editing
                // anything.
                if (inputResult == null || inputResult.IsCancelled)
                    goto _exit;
                // A click that hits no element re-prompts for the first pick.
                if (inputResult.ValueX == null)
                    continue;
                // Accepted first picks are an LcLine, an LcPolyLine, or a DirectComponent whose
                // IsCanChamfer is true; anything else re-prompts.
                if ((!(inputResult.ValueX is LcLine) && !(inputResult.ValueX is LcPolyLine)) && !(inputResult.ValueX is DirectComponent modelSec && modelSec.IsCanChamfer))
                {
                    continue;
                }
                // The pick point is copied because later steps project it onto the chosen segment
                // to decide which side of the corner to keep; when it is null the command ends at
                // the null check below.
                Vector2 inputP1 = ElementInputerOnce.InputP?.Clone();
                selectedElement = (LcElement)inputResult.ValueX;

                // Inside this loop, continue asks for the second element again, break abandons the
                // command through the outer break, and goto _Merge skips the remaining
                // same-element checks.
                while (true)
                {
                    step = curMethod.Steps[1];
                    this.ElementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                    inputResult = await this.ElementInputerOnce.Execute(step.Options);
                    // Cancelling the second pick breaks out and ends the command with no changes.
                    if (inputResult == null || inputResult.IsCancelled)
                        break;
                    if (inputResult.ValueX == null)
                        continue;

                    // The second pick accepts lines, polylines and DirectComponents with
                    // IsCanChamfer; the two branches below re-prompt for every other element.
                    if (!(inputResult.ValueX is LcLine) && !(inputResult.ValueX is LcPolyLine))
                    {
                        if ((inputResult.ValueX is DirectComponent modelSecond && !modelSecond.IsCanChamfer))
                        {
                            continue;
                        }
                        else if (inputResult.ValueX is not DirectComponent modelSecond0)
                        {
                            continue;
                        }
                    }
                    inputP2 = ElementInputerOnce.InputP?.Clone();
                    nextLcElement = (LcElement)inputResult.ValueX;

                    // Picking the same standalone line twice ends the command, because one line
                    // alone has no corner to work on.
                    if ((selectedElement is LcLine) && (selectedElement == nextLcElement))
                        break;

                    if (inputP1 == null || inputP2 == null)
                        break;

                    // line1 and line2 are working copies. Every geometric step below edits only
                    // these, and the picked elements are not touched until the write-back section.
                    Line2d line1 = new Line2d();
                    Line2d line2 = new Line2d();
                    // Index of the picked segment inside a polyline, or -1 when the edge is a
                    // single line; used for the adjacency test and passed to ApplyDirectBaseLine.
                    int index1 = -1;
                    int index2 = -1;

                    if (selectedElement is LcLine leli)
                    {
                        line1 = leli.Line.Clone() as Line2d;
                    }
                    else if (selectedElement is LcPolyLine lcp)
                    {
                        // Chooses the polyline segment closest to the first pick. A line is scored
                        // by the squared distance from the pick to its projection on the line, and
                        // an arc by the smallest squared distance to its sample points. Any other
                        // curve type is scored 0 and is therefore ranked first. Squared distances
                        // keep the same order without a square root.
                        var curve = lcp.Curve2ds.Select(n =>
                            {
                                switch (n)
                                {
                                    case Arc2d arc2D:
                                        return new Tuple<Curve2d, double>(arc2D, arc2D.GetPoints().Min(m => m.DistanceToSquared(inputP1)));
                                    case Line2d line2d:
                                        return new Tuple<Curve2d, double>(line2d, line2d.PointProjection(inputP1).DistanceToSquared(inputP1));
                                    default:
                                        return new Tuple<Curve2d, double>(n, 0);
                                }

                            }).OrderBy(n => n.Item2).First().Item1;

                        // An arc segment cannot be trimmed as a straight edge, so a pick nearest
                        // to an arc ends the command.
                        if (curve is Arc2d)
                        {
                            break;
                        }
                        index1 = lcp.Curve2ds.FindIndex(curve);
                        line1 = curve.Clone() as Line2d;
                    }
                    else if (selectedElement is DirectComponent selectedSec)
                    {
                        // For a DirectComponent the work is done on its BaseCurve, either a single
                        // Line2d or a Polyline2d segment chosen by the same nearest-to-pick rule.
                        if (selectedSec.BaseCurve is Line2d)
                        {
                            line1 = selectedSec.BaseCurve.Clone() as Line2d;
                        }
                        else if (selectedSec.BaseCurve is Polyline2d polyline2d)
                        {
                            var temp = polyline2d.Curve2ds.Select(n =>
                            {
                                switch (n)
                                {
                                    case Arc2d arc2D:
                                        return new Tuple<Curve2d, double>(arc2D, arc2D.GetPoints().Min(m => m.DistanceToSquared(inputP1)));
                                    case Line2d line2d:
                                        return new Tuple<Curve2d, double>(line2d, line2d.PointProjection(inputP1).DistanceToSquared(inputP1));
                                    default:
                                        return new Tuple<Curve2d, double>(n, 0);
                                }

                            }).OrderBy(n => n.Item2).First().Item1;

                            if (temp is Arc2d)
                            {
                                break;
                            }

                            index1 = polyline2d.Curve2ds.ToLcListCurve().FindIndex(temp);

                            line1 = temp.Clone() as Line2d;
                        }
                    }


                    // The second segment is chosen exactly like the first, but measured from the
                    // second pick point inputP2.
                    if (nextLcElement is LcLine lnl)
                    {
                        line2 = lnl.Line.Clone() as Line2d;
                    }
                    else if (nextLcElement is LcPolyLine lpl_nl)
                    {
                        var curve = lpl_nl.Curve2ds.Select(n =>
                        {
                            switch (n)
                            {
                                case Arc2d arc2D:
                                    return new Tuple<Curve2d, double>(arc2D, arc2D.GetPoints().Min(m => m.DistanceToSquared(inputP2)));
                                case Line2d line2d:
                                    return new Tuple<Curve2d, double>(line2d, line2d.PointProjection(inputP2).DistanceToSquared(inputP2));
                                default:
                                    return new Tuple<Curve2d, double>(n, 0);
                            }

                        }).OrderBy(n => n.Item2).First().Item1;

                        if (curve is Arc2d)
                        {
                            break;
                        }

                        index2 = lpl_nl.Curve2ds.FindIndex(curve);

                        line2 = curve.Clone() as Line2d;
                    }
                    else if (nextLcElement is DirectComponent nextSec)
                    {
                        if (nextSec.BaseCurve is Line2d)
                        {
                            line2 = nextSec.BaseCurve.Clone() as Line2d;
                        }
                        else if (nextSec.BaseCurve is Polyline2d polyline2d)
                        {
                            var temp = polyline2d.Curve2ds.Select(n =>
                            {
                                switch (n)
                                {
                                    case Arc2d arc2D:
                                        return new Tuple<Curve2d, double>(arc2D, arc2D.GetPoints().Min(m => m.DistanceToSquared(inputP2)));
                                    case Line2d line2d:
                                        return new Tuple<Curve2d, double>(line2d, line2d.PointProjection(inputP2).DistanceToSquared(inputP2));
                                    default:
                                        return new Tuple<Curve2d, double>(n, 0);
                                }

                            }).OrderBy(n => n.Item2).First().Item1;

                            if (temp is Arc2d)
                            {
                                break;
                            }

                            index2 = polyline2d.Curve2ds.ToLcListCurve().FindIndex(temp);

                            line2 = temp.Clone() as Line2d;
                        }
                    }

                    // Two segments of one element can only be joined when they are neighbours: an
                    // index difference of 1, or Count - 1 for the first and last segment. Example:
                    // with 4 segments, indices 0 and 3 differ by 3 = 4 - 1 and are accepted, while
                    // 0 and 2 end the command.
                    if (selectedElement == nextLcElement)
                    {
                        if (selectedElement is LcPolyLine lpl)
                        {
                            if (Math.Abs(index1 - index2) == 1 || Math.Abs(index1 - index2) == lpl.Curve2ds.Count - 1)
                                goto _Merge;
                            else
                                break;
                        }
                        else if (selectedElement is DirectComponent selectedSec)
                        {
                            // A DirectComponent with a line base has only one segment, so the
                            // second pick is asked for again; a polyline base needs adjacent
                            // segments or the command ends.
                            if (selectedSec.BaseCurve is Polyline2d directPolyline)
                            {
                                if (Math.Abs(index1 - index2) != 1 && Math.Abs(index1 - index2) != directPolyline.Curve2ds.Count - 1)
                                    break;
                            }
                            else
                                continue;
                        }
                    }

                    // Both segments are now known. From here the infinite lines through them are
                    // intersected, and each working copy is cut back or extended to the crossing
                    // point.
                    _Merge:


                    Vector2 crossP = null;
                    //求出两条相交的line
                    crossP = Intersect2d.XLineWithXLine(line1.Start, line1.Dir, line2.Start, line2.Dir);

                    //如果两条线平行，则退出命令
                    if (crossP == null)
                        break;

                    //选择点投影到直线上，点到投影点的方向和直线的方向如果相同，则交点保留在直线的后面端 如果不同则交点保留在直线的前面端
                    var p1 = line1.PointProjection(inputP1);
                    // Keeps the part of line1 on the picked side of the corner. If the crossing
                    // point lies ahead of the pick along Dir, the end becomes the crossing point
                    // and the line is reversed; otherwise the start moves there. Either way crossP
                    // ends up as line1.Start, and Dir points from the corner toward the pick.
                    // Example: line1 from (0,0) to (10,0), pick (5,1), crossP (12,0). The
                    // projection is (5,0) and points +x toward crossP, like Dir, so the copy
                    // becomes (12,0) to (0,0).
                    if (new Vector2().SubVectors(crossP, p1).Normalize().Similarity(line1.Dir, 1))
                    {
                        line1.End = crossP.Clone();
                        line1.Reverse();
                    }
                    else
                        line1.Start = crossP.Clone();

                    // The same rule is applied to line2 with the second pick, so both copies start
                    // at crossP.
                    var p2 = line2.PointProjection(inputP2);
                    if (new Vector2().SubVectors(crossP, p2).Normalize().Similarity(line2.Dir, 1))
                    {
                        line2.End = crossP.Clone();
                        line2.Reverse();
                    }
                    else
                        line2.Start = crossP.Clone();

                    // The radius prompt only runs when noArc is false; cancelling it leaves
                    // through the exit label with nothing written back.
                    if (!noArc)
                    {
                        while (true)
                        {
                            step = curMethod.Steps[2];
                            this.ElementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                            var textInput = await TextInputer.Execute(step.Options);
                            if (textInput == null || TextInputer.isCancelled)
                                goto _exit;
                            // Non-numeric or negative input re-prompts for the radius.
                            if (textInput == null || !double.TryParse(textInput.ValueX, out var chamferR) || chamferR < 0)
                                continue;

                            if (chamferR == 0)
                            {
                                noArc = true;
                                break;
                            }
                            else
                            {

                                var lineAngle = line1.Angle;
                                var lineAngle2 = line2.Angle;
                                // Equal direction angles leave no corner to round, so the radius
                                // step ends without computing the arc.
                                if (lineAngle == lineAngle2)
                                {
                                    chamferR = 0;
                                    break;
                                }
                                arc.Radius = chamferR;
                                Vector2 tDir = new Vector2();
                                double sinAngle = 0;
                                // The arc centre lies on the bisector of the two directions. The
                                // code halves the angle between the two direction angles. When
                                // their difference exceeds π, the angle used is 2π minus the
                                // difference, the bisector is rotated from the other line, and the
                                // arc is marked clockwise.
                                if (lineAngle > lineAngle2)
                                {
                                    if (lineAngle - lineAngle2 > Math.PI)
                                    {
                                        sinAngle = (2 * Math.PI - lineAngle + lineAngle2) / 2;
                                        tDir = line1.Dir.RotateAround(new Vector2(), sinAngle);
                                        arc.IsClockwise = true;
                                    }
                                    else
                                    {
                                        sinAngle = (lineAngle - lineAngle2) / 2;
                                        tDir = line2.Dir.RotateAround(new Vector2(), sinAngle);
                                    }
                                }
                                else
                                {
                                    if (lineAngle2 - lineAngle > Math.PI)
                                    {
                                        sinAngle = (2 * Math.PI - lineAngle2 + lineAngle) / 2;
                                        tDir = line2.Dir.RotateAround(new Vector2(), sinAngle);
                                        arc.IsClockwise = true;
                                    }
                                    else
                                    {
                                        sinAngle = (lineAngle2 - lineAngle) / 2;
                                        tDir = line1.Dir.RotateAround(new Vector2(), sinAngle);
                                    }
                                }

                                // This is the distance from the corner to the centre of a circle
                                // tangent to both lines: the radius divided by the sine of the
                                // half angle. Example: lines along +x (angle 0) and +y (angle π/2)
                                // from the origin with radius 2. The half angle is π/4, tDir is
                                // line1.Dir rotated by π/4, and h = 2 / 0.707 ≈ 2.83, which puts
                                // the centre at (2, 2).
                                var h = chamferR / Math.Sin(sinAngle);

                                var center = crossP.Clone().AddScaledVector(tDir, h);
                                arc.Center = center;
                                // The tangent points are the centre's projections onto the two
                                // lines; in the example above they are (2, 0) and (0, 2).
                                var p1_1 = line1.PointProjection(center);
                                var p1_2 = line2.PointProjection(center);
                                // Start and end are ordered by the same angle comparison as the
                                // bisector, so the arc starts on line1 when lineAngle is larger
                                // and on line2 otherwise. Later code compares arc.Startp with
                                // line1.Start and reverses the arc when they differ.
                                if (lineAngle > lineAngle2)
                                {
                                    arc.StartAngle = p1_1.Clone().Sub(center).Angle();
                                    arc.EndAngle = p1_2.Clone().Sub(center).Angle();
                                    arc.Startp = p1_1.Clone();
                                    arc.Endp = p1_2.Clone();
                                }
                                else
                                {
                                    arc.StartAngle = p1_2.Clone().Sub(center).Angle();
                                    arc.EndAngle = p1_1.Clone().Sub(center).Angle();
                                    arc.Startp = p1_2.Clone();
                                    arc.Endp = p1_1.Clone();
                                }

                                arc.Midp = arc.GetPoints(2, 1)[1];

                                // The working copies now begin at the tangent points instead of
                                // crossP, so the write-back trims each edge back to where the arc
                                // meets it.
                                line1.Start = p1_1;
                                line2.Start = p1_2;
                                break;
                            }
                        }
                    }

                    // Two standalone lines: the arc becomes a new LcArc in the active element set,
                    // on the first line's layer and colour, and each line is then trimmed.
                    if (selectedElement is LcLine selectLine)
                    {
                        if (nextLcElement is LcLine nextLine)
                        {
                            if (!noArc)
                            {
                                var curve = docRt.Document.CreateObject<LcArc>();
                                curve.Curve = arc;
                                curve.Layer = selectedElement.Layer;
                                curve.Color = selectedElement.Color;

                                vportRt.ActiveElementSet.InsertElement(curve);
                            }

                            // line1 runs from the corner outward. When that matches the element's
                            // own direction its ends are copied directly, otherwise they are
                            // swapped, so the element keeps its start-to-end orientation.
                            selectLine.Start = line1.Dir.Similarity(selectLine.Line.Dir, 0.001) ? line1.Start.Clone() : line1.End.Clone();
                            selectLine.End = line1.Dir.Similarity(selectLine.Line.Dir, 0.001) ? line1.End.Clone() : line1.Start.Clone();
                            nextLine.Start = line2.Dir.Similarity(nextLine.Line.Dir, 0.001) ? line2.Start.Clone() : line2.End.Clone();
                            nextLine.End = line2.Dir.Similarity(nextLine.Line.Dir, 0.001) ? line2.End.Clone() : line2.Start.Clone();

                            // Nothing else applies to a pair of lines, so the command ends here.
                            goto _exit;
                        }
                    }

                    // Same element: the two adjacent segments of one polyline, or of one
                    // component's base polyline, are edited in place.
                    if (nextLcElement == selectedElement)
                    {
                        if (nextLcElement is LcPolyLine pl)
                        {
                            var PL = selectedElement as LcPolyLine;
                            // Finds the live segment matching line1 by its far end, line1.End, and
                            // by direction. If it runs toward the corner, its end moves, the
                            // following segment (wrapping to index 0) starts at line2.Start, and
                            // the arc goes after it. If it runs away from the corner, its start
                            // moves, the previous segment (wrapping to the last) ends at
                            // line2.Start, and the arc goes before it.
                            for (int i = 0; i < PL.Curve2ds.Count; i++)
                            {
                                var element = PL.Curve2ds[i];
                                if (element is Line2d line)
                                {
                                    if (line.Start.Similarity(line1.End, 1) && line.Dir.Similarity(line1.Dir.Negate(), 0.001))
                                    {
                                        line.End = line1.Start.Clone();
                                        var lineNext = PL.Curve2ds[i < PL.Curve2ds.Count - 1 ? i + 1 : 0] as Line2d;

                                        if (!noArc)
                                        {
                                            // The arc is inserted as is when it starts at line1's
                                            // tangent point, where segment i now ends, and
                                            // reversed otherwise.
                                            if (arc.Startp.Similarity(line1.Start, 1))
                                                PL.Curve2ds.Insert(i + 1, arc);
                                            else
                                                PL.Curve2ds.Insert(i + 1, arc.Reverse());
                                        }

                                        lineNext.Start = line2.Start.Clone();
                                        break;
                                    }
                                    else if (line.End.Similarity(line1.End, 1) && line.Dir.Similarity(line1.Dir, 0.001))
                                    {
                                        line.Start = line1.Start.Clone();
                                        var lineNext = PL.Curve2ds[i > 0 ? i - 1 : PL.Curve2ds.Count - 1] as Line2d;

                                        if (!noArc)
                                        {
                                            if (arc.Startp.Similarity(line1.Start, 1))
                                                PL.Curve2ds.Insert(i, arc.Reverse());
                                            else
                                                PL.Curve2ds.Insert(i, arc);
                                        }

                                        lineNext.End = line2.Start.Clone();
                                        break;
                                    }
                                }
                            }
                            nextLcElement.DirtyType = DirtyType.Change;
                            nextLcElement.ResetBoundingBox();
                        }
                        else if (nextLcElement is DirectComponent selectedSec)
                        {
                            // The component's base polyline is edited on a clone with the same
                            // rules as above, and the clone is then assigned back as its
                            // BaseCurve.
                            var PL = selectedSec.BaseCurve.Clone() as Polyline2d;
                            for (int i = 0; i < PL.Curve2ds.Count; i++)
                            {
                                var element = PL.Curve2ds[i];
                                if (element is Line2d line)
                                {
                                    if (line.Start.Similarity(line1.End, 1) && line.Dir.Similarity(line1.Dir.Negate(), 0.001))
                                    {
                                        line.End = line1.Start.Clone();
                                        var lineNext = PL.Curve2ds[i < PL.Curve2ds.Count - 1 ? i + 1 : 0] as Line2d;

                                        if (!noArc)
                                        {
                                            if (arc.Startp.Similarity(line1.Start, 1))
                                                PL.Curve2ds.Insert(i + 1, arc);
                                            else
                                                PL.Curve2ds.Insert(i + 1, arc.Reverse());
                                        }

                                        lineNext.Start = line2.Start.Clone();
                                        break;
                                    }
                                    else if (line.End.Similarity(line1.End, 1) && line.Dir.Similarity(line1.Dir, 0.001))
                                    {
                                        line.Start = line1.Start.Clone();
                                        var lineNext = PL.Curve2ds[i > 0 ? i - 1 : PL.Curve2ds.Count - 1] as Line2d;

                                        if (!noArc)
                                        {
                                            if (arc.Startp.Similarity(line1.Start, 1))
                                                PL.Curve2ds.Insert(i, arc.Reverse());
                                            else
                                                PL.Curve2ds.Insert(i, arc);
                                        }

                                        lineNext.End = line2.Start.Clone();
                                        break;
                                    }
                                }
                            }

                            selectedSec.BaseCurve = PL;
                        }

                    }
                    else
                    {
                        // Different elements with a polyline first: the kept part of the first
                        // polyline, the arc and the kept part of the second element are chained
                        // into one curve list, which then replaces the first polyline's curves.
                        if (selectedElement is LcPolyLine selectedPolyLine)
                        {
                            var list = new List<Curve2d>();
                            var PL = selectedElement as LcPolyLine;
                            for (int i = 0; i < PL.Curve2ds.Count; i++)
                            {
                                var element = PL.Curve2ds[i];
                                if (element is Line2d line)
                                {
                                    // The two cases differ by which end of the matching segment
                                    // sits at line1.End. A segment starting there points toward
                                    // the corner, so the curves up to and including it are kept. A
                                    // segment ending there points away, so the curves from i - 1
                                    // on are copied and reversed in both order and direction.
                                    if (line.Start.Similarity(line1.End, 1) && line.Dir.Similarity(line1.Dir.Negate(), 0.001))
                                    {
                                        // The live segment is trimmed before copying, so the
                                        // copies carry its new end.
                                        line.End = line1.Start.Clone();
                                        list = PL.Curve2ds.Take(i + 1).Select(n => n.Clone()).ToList();
                                        // With noArc no arc is added, and the chain continues
                                        // straight into the second element's curves.
                                        if (noArc)
                                            break;
                                        if (arc.Startp.Similarity(line1.Start, 1))
                                            list.Add(arc);
                                        else
                                            list.Add(arc.Reverse());
                                        break;
                                    }
                                    else if (line.End.Similarity(line1.End, 1) && line.Dir.Similarity(line1.Dir, 0.001))
                                    {
                                        line.Start = line1.Start.Clone();
                                        list = PL.Curve2ds.Skip(i - 1).Select(n => n.Clone()).ToList();
                                        list.Reverse();
                                        list.ForEach(n => n.Reverse());
                                        if (noArc)
                                            break;
                                        if (arc.Startp.Similarity(line1.Start, 1))
                                            list.Add(arc);
                                        else
                                            list.Add(arc.Reverse());
                                        break;
                                    }
                                }
                            }

                            // The second polyline is appended by the mirror rule against line2. A
                            // segment starting at line2.End is reversed together with its
                            // predecessors, and one ending there keeps its order from i - 1 on.
                            if (nextLcElement is LcPolyLine nextPolyLine)
                            {
                                for (int i = 0; i < nextPolyLine.Curve2ds.Count; i++)
                                {
                                    var element = nextPolyLine.Curve2ds[i];
                                    if (element is Line2d line)
                                    {
                                        if (line.Start.Similarity(line2.End, 1) && line.Dir.Similarity(line2.Dir.Negate(), 0.001))
                                        {
                                            line.End = line2.Start.Clone();
                                            var prefix = nextPolyLine.Curve2ds.Take(i + 1).Select(n => n.Clone()).ToList();
                                            prefix.Reverse();
                                            prefix.ForEach(n => n.Reverse());
                                            list.AddRange(prefix);
                                            break;
                                        }
                                        else if (line.End.Similarity(line2.End, 1) && line.Dir.Similarity(line2.Dir, 0.001))
                                        {
                                            line.Start = line2.Start.Clone();
                                            var suffix = nextPolyLine.Curve2ds.Skip(i - 1).Select(n => n.Clone()).ToList();
                                            list.AddRange(suffix);
                                            break;
                                        }
                                    }
                                }
                            }
                            else if (nextLcElement is LcLine line)
                            {
                                // A standalone second line is appended as its Line2d. When it
                                // points toward the corner, its corner end moves to line2.Start
                                // and it is reversed; otherwise its start moves there.
                                if (line.Start.Similarity(line2.End, 1) && line.Line.Dir.Similarity(line2.Dir.Negate(), 0.001))
                                {
                                    line.Line.End = line2.Start.Clone();
                                    line.Line.Reverse();
                                    list.Add(line.Line);
                                }
                                else if (line.End.Similarity(line2.End, 1) && line.Line.Dir.Similarity(line2.Dir, 0.001))
                                {
                                    line.Start = line2.Start.Clone();
                                    list.Add(line.Line);
                                }
                            }

                            // The merged list replaces the first polyline's curves and the second
                            // element is removed from the active set, leaving a single polyline.
                            selectedPolyLine.Curve2ds = list.ToLcListCurve();
                            selectedPolyLine.DirtyType = DirtyType.Change;
                            selectedElement.ResetBoundingBox();
                            vportRt.ActiveElementSet.RemoveElement(nextLcElement);
                        }
                        else if (selectedElement is LcLine && nextLcElement is LcPolyLine nextPolyLine2)
                        {
                            // A line first and a polyline second: the list starts with the line
                            // oriented toward the corner, then the arc, then the polyline's kept
                            // part. The result is written into the second polyline and the line
                            // element is removed.
                            var list = new List<Curve2d>();
                            var line = selectedElement as LcLine;
                            if (line.Start.Similarity(line1.End, 1) && line.Line.Dir.Similarity(line1.Dir.Negate(), 0.001))
                            {
                                line.Line.End = line1.Start.Clone();
                                list.Add(line.Line);
                            }
                            else if (line.End.Similarity(line1.End, 1) && line.Line.Dir.Similarity(line1.Dir, 0.001))
                            {
                                line.Start = line1.Start.Clone();
                                line.Line.Reverse();
                                list.Add(line.Line);
                            }
                            //修改选择线
                            if (!noArc)
                            {
                                if (arc.Startp.Similarity(line1.Start, 1))
                                    list.Add(arc);
                                else
                                    list.Add(arc.Reverse());
                            }

                            for (int i = 0; i < nextPolyLine2.Curve2ds.Count; i++)
                            {
                                var element = nextPolyLine2.Curve2ds[i];
                                if (element is Line2d curLine)
                                {
                                    if (curLine.Start.Similarity(line2.End, 1) && curLine.Dir.Similarity(line2.Dir.Negate(), 0.001))
                                    {
                                        curLine.End = line2.Start.Clone();
                                        var prefix = nextPolyLine2.Curve2ds.Take(i + 1).Select(n => n.Clone()).ToList();
                                        prefix.Reverse();
                                        prefix.ForEach(n => n.Reverse());
                                        list.AddRange(prefix);
                                        break;
                                    }
                                    else if (curLine.End.Similarity(line2.End, 1) && curLine.Dir.Similarity(line2.Dir, 0.001))
                                    {
                                        curLine.Start = line2.Start.Clone();
                                        var suffix = nextPolyLine2.Curve2ds.Skip(i - 1).Select(n => n.Clone()).ToList();
                                        list.AddRange(suffix);
                                        break;
                                    }
                                }
                            }

                            nextPolyLine2.Curve2ds = list.ToLcListCurve();
                            nextLcElement.DirtyType = DirtyType.Change;
                            nextLcElement.ResetBoundingBox();
                            vportRt.ActiveElementSet.RemoveElement(selectedElement);
                        }
                        else if (selectedElement is DirectComponent selectedSec && nextLcElement is DirectComponent nextSec0)
                        {
                            // Two DirectComponents become one only when both bases are polylines,
                            // both are of the same kind and TryMergeDirectPolyline finds matching
                            // segments; otherwise each one is trimmed on its own.
                            if (selectedSec.BaseCurve is Polyline2d selectedPolyline
                                && nextSec0.BaseCurve is Polyline2d nextPolyline
                                && IsSameDirectComponentType(selectedSec, nextSec0)
                                && TryMergeDirectPolyline(selectedSec, nextSec0, line1, line2, arc, noArc, out var mergedPolyline))
                            {
                                selectedSec.BaseCurve = mergedPolyline;
                                selectedSec.DirtyType = DirtyType.Change;
                                selectedElement.ResetBoundingBox();
                                vportRt.ActiveElementSet.RemoveElement(nextLcElement);
                                RefreshDirectComponentAfterChamfer(selectedSec);
                            }
                            else
                            {
                                if (!noArc)
                                {
                                    // Without a merge, the arc becomes a new component cloned from
                                    // the first one, so it carries that component's settings, with
                                    // the arc as its base curve.
                                    var curve = (selectedSec.Clone() as DirectComponent);
                                    curve.BaseCurve = arc.Clone();
                                    vportRt.ActiveElementSet.InsertElement(curve);
                                }

                                // Each base is trimmed separately, and only a component whose base
                                // was actually rewritten gets the refresh.
                                var selectedModified = ApplyDirectBaseLine(selectedSec, line1, index1);
                                var nextModified = ApplyDirectBaseLine(nextSec0, line2, index2);
                                if (selectedModified)
                                    RefreshDirectComponentAfterChamfer(selectedSec);
                                if (nextModified)
                                    RefreshDirectComponentAfterChamfer(nextSec0);
                            }
                        }
                    }
                    // A completed write-back ends the command.
                    break;
                }
                break;
            }
        // Every path out of the loops reaches this label, which clears the picks and the element
        // inputer and then ends the action.
        _exit:
            selectedElement = null;
            nextLcElement = null;
            this.ElementInputerOnce = null;
            EndAction();
        }

        /// <summary>
        /// Stores the name of the running command before starting the base action.
        /// </summary>
        public void StartAction(string excuteName)
        {
            currExcuteName = excuteName;
            this.StartAction();
        }

        /// <summary>
        /// Tears down the per-command viewport state: transform drawer, status, prompt text,
        /// current action, cursor and the command centre's in-action flag. It calls Cancel when a
        /// document-level action is still registered, and clears any remaining selection together
        /// with its grips.
        /// </summary>
        public void EndAction()
        {
            vportRt.SetTransformDrawer(null);
            vportRt.ClearStatus();
            commandCtrl.Prompt(string.Empty);
            vportRt.CancelCurrentAction();
            vportRt.CurrentAction = null;
            vportRt.CursorType = LcCursorType.SelectElement;
            vportRt.CursorAddon = CursorAddonType.None;
            vportRt.CommandCenter.InAction = false;

            if (DocumentManager.ActiveActionExcute != null)
                Cancel();

            if (docRt.Action.SelectedElements.Count > 0)
            {
                docRt.Action.SetSelectsToDragging(false);
                vportRt.ClearElementGrips();
                docRt.Action.ClearSelects();
            }
        }

        /// <summary>
        /// 判断两个直接构件是否属于同一种构件类型。
        /// </summary>
        /// <param name="first">当前选中构件。</param>
        /// <param name="second">相邻构件。</param>
        /// <returns>属于同一构件类型时返回 true。</returns>
        private static bool IsSameDirectComponentType(DirectComponent first, DirectComponent second)
        {
            // Two components count as the same kind only when both their runtime class and their
            // Type value match; a null on either side gives false, which sends Chamfer to the
            // separate-trim path.
            return first != null
                && second != null
                && first.GetType() == second.GetType()
                && first.Type == second.Type;
        }

        /// <summary>
        /// 按构件当前基线来源更新倒角后的构件。
        /// </summary>
        /// <param name="component">需要更新的直接构件。</param>
        /// <param name="newLine">倒角裁剪后的直线。</param>
        /// <param name="curveIndex">多段线基线中的线段索引。</param>
        /// <returns>是否成功写回构件基线。</returns>
        private static bool ApplyDirectBaseLine(DirectComponent component, Line2d newLine, int curveIndex)
        {
            // A line base is replaced by the trimmed line in the base's own direction; curveIndex
            // is not read here, so an index of -1 is accepted.
            if (component?.BaseCurve is Line2d lineBase)
            {
                component.BaseCurve = CreateLineByDirection(lineBase, newLine);
                component.DirtyType = DirtyType.Change;
                component.ResetCache();
                return true;
            }

            // A polyline base needs an index within range that points at a Line2d segment; that
            // segment is replaced in a clone, and the clone becomes the new BaseCurve.
            if (component?.BaseCurve is Polyline2d polylineBase
                && curveIndex >= 0
                && curveIndex < polylineBase.Curve2ds.Count)
            {
                var polyline = polylineBase.Clone() as Polyline2d;
                if (polyline?.Curve2ds[curveIndex] is Line2d segmentLine)
                {
                    polyline.Curve2ds[curveIndex] = CreateLineByDirection(segmentLine, newLine);
                    component.BaseCurve = polyline;
                    component.DirtyType = DirtyType.Change;
                    component.ResetCache();
                    return true;
                }
            }

            // Any other case, such as an index of -1 with a polyline base or an arc at that index,
            // leaves the component unchanged and returns false.
            return false;
        }

        /// <summary>
        /// 刷新直接构件基线格式化后的缓存。
        /// </summary>
        /// <param name="component">需要刷新的直接构件。</param>
        private static void RefreshDirectComponentAfterChamfer(DirectComponent component)
        {
            // Runs the component's OnTransformAfter step after its base changed; a null component
            // is skipped.
            component?.OnTransformAfter();
        }

        /// <summary>
        /// 以原线段方向生成倒角裁剪后的直线。
        /// </summary>
        /// <param name="originalLine">原始线段。</param>
        /// <param name="newLine">倒角裁剪后的方向线段。</param>
        /// <returns>保持原始线段方向的新线段。</returns>
        private static Line2d CreateLineByDirection(Line2d originalLine, Line2d newLine)
        {
            // Copies the original so its other properties carry over, then fills Start and End
            // from newLine, swapping them when the directions disagree. Example: an original from
            // (10,0) to (0,0) and a newLine from (2,0) to (10,0) point opposite ways, so the
            // result runs from (10,0) to (2,0).
            var line = originalLine.Clone() as Line2d;
            line.Start = newLine.Dir.Similarity(originalLine.Dir, 0.001) ? newLine.Start.Clone() : newLine.End.Clone();
            line.End = newLine.Dir.Similarity(originalLine.Dir, 0.001) ? newLine.End.Clone() : newLine.Start.Clone();
            return line;
        }

        /// <summary>
        /// 在两个直接多段线构件之间插入倒角圆弧，并尝试合并为一个直接构件。
        /// </summary>
        /// <param name="selectedComponent">第一次选择的构件。</param>
        /// <param name="nextComponent">第二次选择的构件。</param>
        /// <param name="line1">第一段倒角前直线。</param>
        /// <param name="line2">第二段倒角前直线。</param>
        /// <param name="arc">倒角圆弧。</param>
        /// <param name="noArc">是否不插入倒角圆弧。</param>
        /// <param name="mergedPolyline">合并后的多段线。</param>
        /// <returns>是否成功生成合并多段线。</returns>
        private static bool TryMergeDirectPolyline(DirectComponent selectedComponent, DirectComponent nextComponent, Line2d line1, Line2d line2, Arc2d arc, bool noArc, out Polyline2d mergedPolyline)
        {
            // mergedPolyline stays null on every false return.
            mergedPolyline = null;
            if (selectedComponent?.BaseCurve is not Polyline2d selectedPolyline || nextComponent?.BaseCurve is not Polyline2d nextPolyline)
                return false;

            // Edits are made on clones of both base polylines; the caller assigns mergedPolyline
            // only when true is returned.
            var polyline0 = selectedPolyline.Clone() as Polyline2d;
            var polyline1 = nextPolyline.Clone() as Polyline2d;
            if (polyline0 == null || polyline1 == null)
                return false;

            var curves = new List<Curve2d>();
            // First part: the segment whose far end matches line1.End is found. Either the prefix
            // up to it or the reversed tail from i - 1 is copied, as in Chamfer's polyline merge,
            // and then the arc is added.
            for (int i = 0; i < polyline0.Curve2ds.Count; i++)
            {
                var element = polyline0.Curve2ds[i];
                if (element is not Line2d line)
                    continue;

                if (line.Start.Similarity(line1.End, 1) && line.Dir.Similarity(line1.Dir.Negate(), 0.001))
                {
                    line.End = line1.Start.Clone();
                    curves = polyline0.Curve2ds.Take(i + 1).Select(n => n.Clone()).ToList();
                    AddChamferArc(curves, arc, line1, noArc);
                    break;
                }
                else if (line.End.Similarity(line1.End, 1) && line.Dir.Similarity(line1.Dir, 0.001))
                {
                    line.Start = line1.Start.Clone();
                    curves = polyline0.Curve2ds.Skip(i - 1).Select(n => n.Clone()).ToList();
                    curves.Reverse();
                    curves.ForEach(n => n.Reverse());
                    AddChamferArc(curves, arc, line1, noArc);
                    break;
                }
            }

            // No matching segment in the first polyline means there is nothing to merge.
            if (curves.Count == 0)
                return false;

            // The count taken before the second loop shows whether any curve of the second
            // polyline was appended; if none was, the merge fails.
            var countBeforeNextMerge = curves.Count;
            for (int i = 0; i < polyline1.Curve2ds.Count; i++)
            {
                var element = polyline1.Curve2ds[i];
                if (element is not Line2d line)
                    continue;

                if (line.Start.Similarity(line2.End, 1) && line.Dir.Similarity(line2.Dir.Negate(), 0.001))
                {
                    line.End = line2.Start.Clone();
                    var prefix = polyline1.Curve2ds.Take(i + 1).Select(n => n.Clone()).ToList();
                    prefix.Reverse();
                    prefix.ForEach(n => n.Reverse());
                    curves.AddRange(prefix);
                    break;
                }
                else if (line.End.Similarity(line2.End, 1) && line.Dir.Similarity(line2.Dir, 0.001))
                {
                    line.Start = line2.Start.Clone();
                    var suffix = polyline1.Curve2ds.Skip(i - 1).Select(n => n.Clone()).ToList();
                    curves.AddRange(suffix);
                    break;
                }
            }

            if (curves.Count == countBeforeNextMerge)
                return false;

            // The result is a clone of the first polyline with only its curve list replaced, so
            // its other settings come from the first component's base.
            mergedPolyline = polyline0.Clone() as Polyline2d;
            mergedPolyline.Curve2ds = curves;
            return true;
        }

        /// <summary>
        /// 根据圆弧端点方向将倒角圆弧加入合并后的曲线集合。
        /// </summary>
        /// <param name="curves">待合并的曲线集合。</param>
        /// <param name="arc">需要加入的倒角圆弧。</param>
        /// <param name="line">倒角圆弧端点所对应的直线。</param>
        /// <param name="noArc">是否不允许加入倒角圆弧。</param>
        private static void AddChamferArc(List<Curve2d> curves, Arc2d arc, Line2d line, bool noArc)
        {
            // With noArc nothing is added.
            if (noArc)
                return;
            // A clone is added, so the arc object passed in is not itself placed in the list; the
            // clone is reversed when its start is not at line.Start.
            if (arc.Startp.Similarity(line.Start, 1))
                curves.Add(arc.Clone());
            else
                curves.Add(arc.Clone().Reverse());
        }
    }
}
