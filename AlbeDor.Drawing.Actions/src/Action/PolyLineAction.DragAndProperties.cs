/*
 * Computes and previews polyline edits when one of its grips is dragged, and supplies the
 * polyline's editable properties and ribbon buttons. GetDragCurves rewrites the caller's segment
 * list in place into its post-drag shape. DrawDragCurves instead builds a new list holding only
 * the segments a drag changes, which DrawDragGrip paints with the dragging pen. Both find every
 * grip lying on the dragged grip's spot, take the segment index from the digits in each grip name,
 * and branch on the name's Center/Line/Start/End parts, with neighbouring segments reshaped
 * through CreateArc, RenderCurves or line2dToLine2d. Key handlers track whether Ctrl is held, and
 * the property observers read and write the current vertex, segment widths, global width, length
 * and closure.
 */
using System;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using System.Collections.Generic;
using ThreeJs4Net;
using AlbeDor.Drawing;
using AlbeDor.Core;
using AlbeDor.Runtime;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlbeDor.Drawing.Actions.Action
{
    public partial class PolyLineAction : Curve2dAction
    {
        /// <summary>
        /// Returns the segment list as it looks after moving a grip to position, editing dragCurves
        /// itself, so the caller's list is changed and also returned. moveVec gets the displacement
        /// from the grip's stored position to the (possibly snapped) target, and stays zero when
        /// isEnd is false.
        /// </summary>
        public static List<Curve2d> GetDragCurves(List<ControlGrip> grips, string _gripName, Vector2 _position, ViewportRuntime vportRt,
            List<Curve2d> dragCurves, ControlGrip grip, Vector2 position, bool isEnd, bool isClosed, out Vector2 moveVec)
        {
            //对应手柄的名称集合(即起点终点出的circle通常会有两个图形对应他的位置)
            List<ControlGrip> moveGrips = new List<ControlGrip>();
            moveVec = new Vector2();

            // Unless the drag has finished (isEnd), the curves come back untouched and moveVec
            // stays zero.
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
                return dragCurves;
            }


            // When an object snap is active, the snapped point replaces the raw cursor position,
            // so every edit below lands on the snap target.
            Vector2 position1 = position;
            //restrict to npt
            if (vportRt.SnapRt?.Current != null)
            {
                position1 = vportRt.SnapRt.Current.SnapPoint;
            }


            //获取该点原来的中心位置，位置差即mover.position，移动差的位置
            //俩者相同的话则多个图形一起移动，要找到相同的手柄中心的所有手柄才能一起移动
            Vector2 ori = new Vector2();
            // Takes the stored position of the first grip whose name matches; if no name matches,
            // ori stays at the default vector.
            for (int j = 0; j < grips.Count; j++)
            {
                if (grip.Name == grips[j].Name)
                {
                    ori = grips[j].Position;
                    break;
                }

            }

            // Gathers every grip within 0.1 of that position, so a vertex shared by two segments
            // (the end grip of one and the start grip of the next) moves as one. Example: dragging
            // Line0End also picks up Line1Start when both sit at (5,0).
            for (int i = 0; i < grips.Count; i++)
            {
                if (ori.Similarity(grips[i].Position, 0.1))
                {
                    moveGrips.Add(grips[i]);
                }
            }

            // Example: grip at (5,0) dropped on (6,2) gives moveVec (1,2).
            moveVec = position1 - ori;

            // A Center grip moves the whole polyline: every segment is translated by moveVec and
            // the per-grip edits below are skipped.
            if (grip.Name.StartsWith("Center"))
            {
                return Curve2d.TranslateCurves(dragCurves, moveVec);
            }

            //从手柄的名称获取对应curve
            for (int i = 0; i < moveGrips.Count; i++)
            {
                // The segment index is every digit of the grip name joined together, e.g.
                // "Line12Start" gives 12. A name without digits makes int.Parse throw a
                // FormatException.
                int curveNum = int.Parse(Regex.Replace(moveGrips[i].Name, "[^0-9]+", ""));

                // Line grips: a Start or End grip rebuilds the segment with that endpoint at the
                // target; any other line grip moves the whole segment and then reshapes its
                // neighbours.
                if (moveGrips[i].Name.StartsWith("Line"))
                {
                    if (moveGrips[i].Name.EndsWith("Start"))
                    {
                        Vector2 end = (dragCurves[curveNum] as Line2d).End.Clone();
                        dragCurves[curveNum] = new Line2d(position1, end);
                    }
                    else if (moveGrips[i].Name.EndsWith("End"))
                    {
                        Vector2 start = (dragCurves[curveNum] as Line2d).Start.Clone();
                        dragCurves[curveNum] = new Line2d(start, position1);
                    }
                    else
                    {
                        // mouseMove is the offset from the grip's own stored position to the
                        // target, e.g. grip (2,0) dropped at (2,3) gives (0,3).
                        Vector2 originalVector = moveGrips[i].Position;
                        Vector2 mouseMove = new Vector2(position1.X - originalVector.X, position1.Y - originalVector.Y);
                        // Segment 0 has no previous segment unless the polyline is closed, in
                        // which case the last segment precedes it and is reshaped too.
                        if (curveNum == 0)
                        {
                            //直线移动只影响与之相关联的其他段。其他段为线则线延长，为弧则出现弧形
                            if (isClosed)
                            {
                                int lastnumber = dragCurves.Count - 1;
                                if (dragCurves[lastnumber].Type == Curve2dType.Line2d)
                                {
                                    line2dToLine2d(ref dragCurves, lastnumber, mouseMove,false,true);
                                }
                                else
                                {                                
                                    dragCurves[lastnumber] = CreateArc(dragCurves, curveNum, lastnumber, mouseMove);
                                }
                            }

                            // A second segment exists only when Count is above 1, so a
                            // single-segment polyline has no following neighbour.
                            if (dragCurves.Count != 1)
                            {
                                if (dragCurves[curveNum + 1].Type == Curve2dType.Line2d)
                                {
                                    line2dToLine2d(ref dragCurves, curveNum + 1, mouseMove, true,false);

                                }
                                else
                                {
                                    dragCurves[curveNum + 1] = CreateArc(dragCurves, curveNum, curveNum + 1, mouseMove);
                                }
                            }
                        }
                        else
                        {
                            //上1条线为线则线延长，为弧则出现弧形
                            if (dragCurves[curveNum - 1].Type == Curve2dType.Line2d)
                            {
                                line2dToLine2d(ref dragCurves, curveNum - 1, mouseMove,false,true);

                            }
                            else
                            {                                
                                dragCurves[curveNum - 1] = CreateArc(dragCurves, curveNum, curveNum - 1, mouseMove);
                            }
                            // 它的下一条线为线则延长，为弧则出现弧形
                            int number = -1;
                            if (isClosed && curveNum == dragCurves.Count - 1)
                            {
                                number = 0;
                            }
                            else if (curveNum != dragCurves.Count - 1)
                            {
                                number = curveNum + 1;
                            }

                            if (number >= 0)
                            {
                                if (dragCurves[number].Type == Curve2dType.Line2d)
                                {
                                    line2dToLine2d(ref dragCurves, number, mouseMove, true,false );

                                }
                                else
                                {                               
                                    dragCurves[number] = CreateArc(dragCurves, curveNum, number, mouseMove);
                                }
                            }
                        }
                        // The dragged segment is updated last, so the CreateArc calls above still
                        // compare against its unmoved endpoints when deciding which arc end to
                        // shift.
                        line2dToLine2d(ref dragCurves, curveNum, mouseMove, true, true);
                    }
                }
                else
                {                   
                    // Arc grips: Start and End rebuild the arc through the new endpoint, the old
                    // midpoint and the other old endpoint, so its bulge passes through the same
                    // middle point.
                    Arc2d arc = new Arc2d();
                    if (moveGrips[i].Name.EndsWith("Start"))
                    {
                        Vector2 mid = (dragCurves[curveNum] as Arc2d).GetMidPoint((dragCurves[curveNum] as Arc2d).IsClockwise);
                        arc = Arc2d.CreateARC(position1, mid, LcPolyLine.GetEnd(dragCurves[curveNum]));
                    }
                    else if (moveGrips[i].Name.EndsWith("End"))
                    {
                        Vector2 mid = (dragCurves[curveNum] as Arc2d).GetMidPoint((dragCurves[curveNum] as Arc2d).IsClockwise);
                        arc = Arc2d.CreateARC(LcPolyLine.GetStart(dragCurves[curveNum]), mid, position1);
                    }
                    else
                    {
                        // Any other arc grip keeps both endpoints and makes the arc pass through
                        // the target point instead.
                        arc = Arc2d.CreateARC(LcPolyLine.GetStart(dragCurves[curveNum]), position1, LcPolyLine.GetEnd(dragCurves[curveNum]));
                    }
                    dragCurves[curveNum] = arc;
                }
            }
            //（移动多线段的某一个顶点）创建drag数据后，此时返回的图形即后续拖动过程要绘制的图形数据
            return dragCurves;
        }

        /// <summary>
        /// Rebuilds arc influNum so it stays joined to segment oriNum after that segment moves by
        /// vector. The arc keeps its midpoint (taken along its own direction) and one endpoint, and
        /// the end that meets oriNum shifts. Example: arc ending at (5,0) next to a line starting
        /// at (5,0), vector (0,2), yields an arc ending at (5,2).
        /// </summary>
        private static Arc2d CreateArc(List<Curve2d> curves,int oriNum,int influNum,Vector2 vector)
        {
            Arc2d arc = new Arc2d();
            Vector2 mid = (curves[influNum] as Arc2d).GetMidPoint((curves[influNum] as Arc2d).IsClockwise);
            Vector2 other = new Vector2();
            // The endpoints are compared with ==. When the arc's end touches the start of oriNum,
            // the arc precedes it and its end moves; otherwise the arc is taken to follow it and
            // its start moves.
            if (LcPolyLine.GetEnd(curves[influNum]) == LcPolyLine.GetStart(curves[oriNum]))
            {
                other = LcPolyLine.GetEnd(curves[influNum]) + vector;
                arc = Arc2d.CreateARC(LcPolyLine.GetStart(curves[influNum]), mid, other);
            }
            else
            {
                other = LcPolyLine.GetStart(curves[influNum]) + vector;
                arc = Arc2d.CreateARC(other, mid, LcPolyLine.GetEnd(curves[influNum]));
            }
            return arc;
        }

        /// <summary>
        /// Paints the preview of an in-progress grip drag from the action's stored grip name and
        /// position, together with a line back to the grip's original spot.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            Vector2 position = _position;

            // No grip is being dragged, so there is nothing to preview.
            if (_gripName == null)
            {
                return;
            }

            // Without a current UCS a new Matrix3 is used in place of the UCS inverse.
            Matrix3 matrix = vportRt.CurrUcs?.InverseMatrix ?? new Matrix3();
            //模拟拖动后的图形
            LcPolyLine pline = grips[0].Element as LcPolyLine;

           
            // The polyline comes from the element of the first grip, so grips must be non-empty.
            // The segments are copied with ToList, and DrawDragCurves builds new curves, so the
            // element's geometry is left as it was.
            var curve2ds = DrawDragCurves(pline.Curve2ds.ToList(), grips, position, _gripName, pline.IsClosed, out Vector2 v);

            //绘制向量
            foreach (var curve2d in curve2ds)
            {
                canvas.DrawCurve(Constants.DraggingPen, curve2d, matrix);
            }

            //绘制移动后的向量
            canvas.DrawLine(Constants.DraggingPen, position, v, matrix);
        }
        //画的虚线图形
        public static List<Curve2d> DrawDragCurves(List<Curve2d> polyCurves, List<ControlGrip> grips,Vector2 dragposition,string _gripName,bool isClosed,out Vector2 originalPoint)
        {
            // Builds the dashed preview for a drag without editing polyCurves: the result holds
            // only the segments that change, or every segment translated for a Center grip.
            // originalPoint gets the dragged grip's stored position and is used by the caller as
            // the far end of its rubber-band line.
            originalPoint = new Vector2();
            Vector2 other = new Vector2();
            Vector2 spoint = new Vector2();
            List<ControlGrip> drawgrips = new List<ControlGrip>();

            Vector2 moveVec, offset;

            List<Curve2d> curves= new List<Curve2d>();

            // First grip whose name equals _gripName supplies the original point; with no match it
            // stays at the default vector.
            for (int j = 0; j < grips.Count; j++)
            {
                if (_gripName == grips[j].Name)
                {
                    originalPoint = grips[j].Position;
                    break;
                }

            }

            // Unlike GetDragCurves, grips are matched with GeoUtil.Vec2EQ rather than a 0.1
            // tolerance.
            for (int i = 0; i < grips.Count; i++)
            {
                if (GeoUtil.Vec2EQ(originalPoint, grips[i].Position))
                {
                    drawgrips.Add(grips[i]);
                }
            }

            // A Center grip shows the whole polyline shifted by the drag offset.
            if (_gripName.StartsWith("Center"))
            {
                Vector2 moveVector = dragposition - originalPoint;
                return Curve2d.TranslateCurves(polyCurves, moveVector);
            }


            for (int i = 0; i < drawgrips.Count; i++)
            {
                // Same digit-extraction rule as in GetDragCurves: "Arc3Mid" gives 3, and a name
                // without digits throws.
                int curveNum = int.Parse(Regex.Replace(drawgrips[i].Name, "[^0-9]+", ""));

                if (drawgrips[i].Name.StartsWith("Line"))
                {
                    if (drawgrips[i].Name.EndsWith("Start"))
                    {
                        Line2d line = new Line2d();
                        line.Start = dragposition;
                        line.End = LcPolyLine.GetEnd(polyCurves[curveNum]);
                        curves.Add(line);
                    }
                    else if (drawgrips[i].Name.EndsWith("End"))
                    {
                        Line2d line = new Line2d();
                        line.Start = LcPolyLine.GetStart(polyCurves[curveNum]);
                        line.End = dragposition;
                        curves.Add(line);
                    }
                    else
                    {
                        // The moved segment is added first and its endpoints are filled in later,
                        // once both neighbours are in the list, so it comes before them in the
                        // result.
                        Line2d curvecloue = new Line2d();
                        moveVec = drawgrips[i].Position;
                        offset = new Vector2(dragposition.X - moveVec.X, dragposition.Y - moveVec.Y);
                        curves.Add(curvecloue);
                        // On segment 0, the closed case previews the last segment as its
                        // neighbour, and any second segment is previewed as the next one.
                        if (curveNum == 0)
                        {
                            if (isClosed)//Path
                            {
                                RenderCurves(polyCurves, isClosed, curveNum, polyCurves.Count - 1, offset, curves);
                            }
                            if (polyCurves.Count > 1)
                            {
                                RenderCurves(polyCurves, isClosed, curveNum, curveNum + 1, offset, curves);

                            }
                        }
                        else
                        {
                            // The last segment of an open polyline has only a previous neighbour
                            // to preview.
                            if ((curveNum == polyCurves.Count - 1) && !isClosed)
                            {
                                if (polyCurves[curveNum - 1].Type == Curve2dType.Line2d)
                                {
                                    Line2d curvecloue1 = new Line2d();
                                    curvecloue1.End = LcPolyLine.GetEnd(polyCurves[curveNum - 1]) + offset;
                                    curvecloue1.Start = LcPolyLine.GetStart(polyCurves[curveNum - 1]);
                                    curves.Add(curvecloue1);
                                }
                                else
                                {
                                    // The previous arc keeps the midpoint returned by
                                    // GetMidPoint(false), and one end moves by offset depending on
                                    // which end meets this segment's start.
                                    spoint = (polyCurves[curveNum - 1] as Arc2d).GetMidPoint(false);
                                    Arc2d arc = new Arc2d();
                                    if (LcPolyLine.GetEnd(polyCurves[curveNum - 1]) == LcPolyLine.GetStart(polyCurves[curveNum]))
                                    {
                                        other = (LcPolyLine.GetEnd(polyCurves[curveNum - 1]) + offset);
                                        arc = Arc2d.CreateARC(LcPolyLine.GetStart(polyCurves[curveNum - 1]), spoint, other);
                                    }
                                    else
                                    {
                                        other = (LcPolyLine.GetStart(polyCurves[curveNum - 1]) + offset);
                                        arc = Arc2d.CreateARC(other, spoint, LcPolyLine.GetEnd(polyCurves[curveNum - 1]));
                                    }
                                    curves.Add(arc);
                                }
                            }
                            else
                            {
                                //同上处理，但不是closed时是线也需要多一条线，但再最后一条时不需要
                                int nextIndex = 0;
                                // Otherwise the next neighbour is previewed first (wrapping to 0
                                // for the last segment of a closed polyline), then the previous
                                // one.
                                if (isClosed && curveNum == polyCurves.Count - 1)
                                {
                                    nextIndex = 0;
                                }
                                else
                                {
                                    nextIndex = curveNum + 1;
                                }

                                if (polyCurves[nextIndex].Type == Curve2dType.Line2d)
                                {
                                    Line2d nextLine = new Line2d();
                                    nextLine.Start = LcPolyLine.GetStart(polyCurves[nextIndex]) + offset;
                                    nextLine.End = LcPolyLine.GetEnd(polyCurves[nextIndex]);
                                    curves.Add(nextLine);
                                }
                                else
                                {
                                    spoint = (polyCurves[nextIndex] as Arc2d).GetMidPoint(false);
                                    Arc2d arc = new Arc2d();
                                    if (LcPolyLine.GetStart(polyCurves[nextIndex]) == LcPolyLine.GetEnd(polyCurves[curveNum]))
                                    {
                                        other = (LcPolyLine.GetStart(polyCurves[nextIndex]) + offset);
                                        arc = Arc2d.CreateARC(other, spoint, LcPolyLine.GetEnd(polyCurves[nextIndex]));
                                    }
                                    else
                                    {
                                        other = LcPolyLine.GetEnd(polyCurves[nextIndex]) + offset;
                                        arc = Arc2d.CreateARC(LcPolyLine.GetStart(polyCurves[nextIndex]), spoint, other);
                                    }
                                    curves.Add(arc);
                                }

                                // A previous line keeps its start and has its end moved by offset,
                                // so it stays joined to the shifted segment.
                                if (polyCurves[curveNum - 1].Type == Curve2dType.Line2d)
                                {
                                    Line2d curve = new Line2d();
                                    curve.End = (LcPolyLine.GetEnd(polyCurves[curveNum - 1]) + offset);
                                    curve.Start = LcPolyLine.GetStart(polyCurves[curveNum - 1]);
                                    curves.Add(curve);
                                }
                                else
                                {
                                    spoint = (polyCurves[curveNum - 1] as Arc2d).GetMidPoint(false);
                                    Arc2d arc = new Arc2d();
                                    if (LcPolyLine.GetEnd(polyCurves[curveNum - 1]) == LcPolyLine.GetStart(polyCurves[curveNum]))
                                    {
                                        other = LcPolyLine.GetStart(polyCurves[curveNum - 1]);
                                        arc = Arc2d.CreateARC(other, spoint, (LcPolyLine.GetEnd(polyCurves[curveNum - 1]) + offset));
                                    }
                                    else
                                    {
                                        other = (LcPolyLine.GetStart(polyCurves[curveNum - 1]) + offset);
                                        arc = Arc2d.CreateARC(other, spoint, LcPolyLine.GetEnd(polyCurves[curveNum - 1]));
                                    }
                                    curves.Add(arc);
                                }
                            }
                        }
                        // Both ends of the dragged line shift by the same offset, so it keeps its
                        // length and direction. Setting them here also updates the entry already
                        // added, since the list holds this same object.
                        curvecloue.Start = LcPolyLine.GetStart(polyCurves[curveNum]) + offset;
                        curvecloue.End = LcPolyLine.GetEnd(polyCurves[curveNum]) + offset;

                    }
                }
                else
                {
                    // For an arc grip only that arc is previewed: Start and End keep its midpoint,
                    // and any other grip makes it pass through the drag position.
                    Arc2d eleArc = polyCurves[curveNum] as Arc2d;
                    spoint = eleArc.GetMidPoint(eleArc.IsClockwise);
                    Arc2d curvecloue = new Arc2d();


                    if (drawgrips[i].Name.EndsWith("Start"))
                    {
                        curvecloue = Arc2d.CreateARC(dragposition, spoint, LcPolyLine.GetEnd(polyCurves[curveNum]));
                    }
                    else if (drawgrips[i].Name.EndsWith("End"))
                    {
                        curvecloue = Arc2d.CreateARC(LcPolyLine.GetStart(polyCurves[curveNum]), spoint, dragposition);
                    }
                    else
                    {
                        curvecloue = Arc2d.CreateARC(LcPolyLine.GetStart(polyCurves[curveNum]), dragposition, LcPolyLine.GetEnd(polyCurves[curveNum]));
                    }

                    curves.Add(curvecloue);
                }
            }
            // Any segment not touched by the drag is absent from this list, which is why the
            // caller draws it over the existing polyline.
            return curves;



        }

        /// <summary>
        /// Appends to curves a preview of neighbour influenceNum after segment oriNum moves by
        /// vector.
        /// </summary>
        private static void RenderCurves(List<Curve2d> polyCurves,bool isClosed,int oriNum, int influenceNum, Vector2 vector, List<Curve2d> curves)
        {
            Vector2 other = new Vector2();
            //要加点影响的曲线是直线的话则只需要一种情况，同理如果为弧线则......
            //考虑第一条线移动的话
            if (polyCurves[influenceNum].Type == Curve2dType.Line2d)
            {
                Line2d nextLine = new Line2d();
                // The last segment of a closed polyline precedes segment 0, so its end moves; any
                // other line neighbour follows the moved segment, so its start moves.
                if (isClosed && influenceNum == polyCurves.Count - 1)
                {
                    nextLine.Start = LcPolyLine.GetStart(polyCurves[influenceNum]);
                    nextLine.End = LcPolyLine.GetEnd(polyCurves[influenceNum]) + vector;
                }
                else
                {
                    nextLine.Start = LcPolyLine.GetStart(polyCurves[influenceNum]) + vector;
                    nextLine.End = LcPolyLine.GetEnd(polyCurves[influenceNum]);
                }
                curves.Add(nextLine);
            }
            else
            {
                Arc2d eleArc = polyCurves[influenceNum] as Arc2d;
                Vector2 spoint = eleArc.GetMidPoint(eleArc.IsClockwise);
                Arc2d arc = new Arc2d();
                // An arc whose start matches the moved segment's end follows it and gets its start
                // shifted; otherwise its end is shifted. The arc keeps its own midpoint either
                // way.
                if (LcPolyLine.GetStart(polyCurves[influenceNum]) == LcPolyLine.GetEnd(polyCurves[oriNum]))
                {
                    other = LcPolyLine.GetStart(polyCurves[influenceNum]) + vector;
                    arc = Arc2d.CreateARC(other, spoint, LcPolyLine.GetEnd(polyCurves[influenceNum]));
                }
                else
                {
                    other = LcPolyLine.GetEnd(polyCurves[influenceNum]) + vector;
                    arc = Arc2d.CreateARC(LcPolyLine.GetStart(polyCurves[influenceNum]), spoint, other);
                }
                curves.Add(arc);
            }
        }
        /// <summary>
        /// 根据点击的点坐标，圆心坐标，和sp点坐标，计算出curvecloue圆弧对称的开始一个点，返回一个向量当作选中的图形的移动数据
        /// </summary>
        /// <param name="point">当前点击的坐标（垂直于ce--sp的一个点）</param>
        /// <param name="center">圆心坐标</param>
        /// <param name="spoint">原数据的spoint坐标(ele.GetMidPoint())</param>
        /// <param name="ANG">curvecloue圆弧的ele.GetMidPoint（）转过的角度</param>
        /// <returns>返回一个垂直于ce--pint的一个向量，当作选中的图形的移动数据</returns>
        public Vector2 GetVerticalpoint(Vector2 point, Vector2 center, Vector2 spoint, double ANG)
        {

            double X1 = point.X;
            double Y1 = point.Y;

            double X2 = center.X;
            double Y2 = center.Y;


            double X3 = spoint.X;
            double Y3 = spoint.Y;

            double X = 0;
            double Y = 0;

            // Finds the foot (X,Y) of the perpendicular from spoint onto the line through point
            // and center. A vertical line makes the foot (X1, Y3) and a horizontal line makes it
            // (X3, Y1), which also keeps k1 non-zero for the division below.
            if (X1 == X2)
            {
                Y = Y3;
                X = X1;
            }
            else if (Y1 == Y2)
            {
                Y = Y1;
                X = X3;
            }
            else
            {

                // Example: point (0,0), center (2,2) gives k1 = 1, b1 = 0; spoint (2,0) gives k2 =
                // -1, b2 = 2; so X = (0 - 2) / (-1 - 1) = 1 and Y = 1, a foot at (1,1).
                double k1 = (Y2 - Y1) / (X2 - X1);
                double b1 = Y1 - k1 * X1;


                double k2 = -1 / k1;
                double b2 = Y3 - k2 * X3;

                X = (b1 - b2) / (k2 - k1);
                Y = k2 * X + b2;

            }
            // Below 180 degrees the move built from the foot to point is applied to spoint;
            // otherwise the move from spoint to point is applied to the foot.
            if (ANG < 180)
                return Matrix3.GetMove(new Vector2(X, Y), point).MultiplyPoint(spoint);
            else
                return Matrix3.GetMove(spoint, point).MultiplyPoint(new Vector2(X, Y));
        }

        /// <summary>
        /// Builds the property-panel entries for a polyline; each getter and setter casts the
        /// element to LcPolyLine.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            PropertyObserver[] observers = new PropertyObserver[]
             {
                new PropertyObserver()
                    {
                        Name="CurrentIndex",
                        DisplayName="当前顶点",
                        CategoryName = "Geometry",
                        CategoryDisplayName = "几何图形",
                        PropType = PropertyType.Array,
                        Source=(ele)=>
                        {
                            LcPolyLine ploy = ele as LcPolyLine;
                            List<string> curIndex = new List<string>();
                            // Vertex choices are numbered from 1. An open polyline with n segments
                            // has n + 1 vertices, a closed one n, e.g. 3 segments give "1".."4"
                            // open and "1".."3" closed.
                            int count = ploy.Curve2ds.Count + 2;
                            if (ploy.IsClosed)
                                count = ploy.Curve2ds.Count + 1;
                            for (int i = 1; i < count; i++)
                                curIndex.Add(i.ToString());
                            return curIndex.ToArray();
                        },
                         Getter=(ele)=>
                         {
                             LcPolyLine ploy = (ele as LcPolyLine);
                             // TPoint runs on the polyline before the index is read; the X, Y,
                             // width and global-width getters call it too.
                             TPoint(ploy);
                             return ploy.CurrentIndex;
                         },
                        Setter=(ele,value)=>
                        {
                            (ele as LcPolyLine).CurrentIndex = Convert.ToInt32(value);
                        }
                    },
                     new PropertyObserver()
                    {
                        Name="PositionX",
                        DisplayName="顶点 X 坐标",
                        CategoryName = "Geometry",
                        CategoryDisplayName = "几何图形",
                        Getter=(ele)=>
                        {
                            LcPolyLine ploy = (ele as LcPolyLine);
                            Vector2 vertex = ploy.GetCurrentPoint();
                            TPoint(ploy);
                            return vertex.X;
                        },
                        Setter = (ele,value) =>
                        {
                            LcPolyLine ploy = (ele as LcPolyLine);
                            Vector2 vertex = (ele as LcPolyLine).GetCurrentPoint();
                            value = string.Format("{0:N4}", value as string);
                            Vector2 setValue = new Vector2(Convert.ToDouble(value), vertex.Y);
                            ploy.SetCurrentCurvePos(setValue);
                        }
                    },
                     new PropertyObserver()
                    {
                        Name="PositionY",
                        DisplayName="顶点 Y 坐标",
                        CategoryName = "Geometry",
                        CategoryDisplayName = "几何图形",
                        Getter=(ele)=>
                        {
                            LcPolyLine ploy = (ele as LcPolyLine);
                            Vector2 vertex = ploy.GetCurrentPoint();
                            TPoint(ploy);
                            return vertex.Y;
                        },
                        Setter = (ele,value) =>
                        {
                            LcPolyLine ploy = (ele as LcPolyLine);
                            Vector2 vertex = (ele as LcPolyLine).GetCurrentPoint();
                            // Same string handling as the X setter; here only Y changes, and the
                            // current X is kept.
                            value = string.Format("{0:N4}", value as string);
                            double val = Convert.ToDouble(value);
                            Vector2 setValue = new Vector2(vertex.X,val);
                            ploy.SetCurrentCurvePos(setValue);
                        }
                    },
                    new PropertyObserver()
                    {
                        Name="SLineWidth",
                        DisplayName="起始线段宽度",
                        CategoryName = "Geometry",
                        CategoryDisplayName = "几何图形",
                        Getter=(ele)=>
                        {
                            LcPolyLine ploy = (ele as LcPolyLine);
                            (double,double) width = ploy.GetCurrentLineWidth();
                            TPoint(ploy);
                            return width.Item1;
                        },
                        Setter = (ele,value) =>
                        {
                            LcPolyLine ploy = (ele as LcPolyLine);
                            (double,double) width  = ploy.GetCurrentLineWidth();
                            value = string.Format("{0:N4}", value as string);
                            double val = Convert.ToDouble(value);
                            int curveIndex = ploy.GetCurveIndex();
                            // Only the start width of the current segment changes, and its end
                            // width is kept from the pair read above. The global width text is
                            // then set to a single space.
                            ploy.LineWidths.SetLcItem(curveIndex, (val,width.Item2));
                            //修改了起始宽度则表示读取的是精确线宽，设置全局线宽无效了。故清除全局线宽LineWeight；
                            ploy.LineWeight = " ";
                            
                        }
                    },
                    new PropertyObserver()
                    {
                        Name="ELineWidth",
                        DisplayName="终止线段宽度",
                        CategoryName = "Geometry",
                        CategoryDisplayName = "几何图形",
                        Getter=(ele)=>
                        {
                            LcPolyLine ploy = (ele as LcPolyLine);
                            (double,double) width = ploy.GetCurrentLineWidth();
                            TPoint(ploy);
                            return width.Item2;
                        },
                        Setter = (ele,value) =>
                        {
                            LcPolyLine ploy = (ele as LcPolyLine);
                            (double,double) width  = ploy.GetCurrentLineWidth();
                            value = string.Format("{0:N4}", value as string);
                            double val = Convert.ToDouble(value);
                            int curveIndex = ploy.GetCurveIndex();
                            // Mirror of the start-width setter: the current segment's start width
                            // is kept and only its end width is replaced.
                            ploy.LineWidths.SetLcItem(curveIndex, (width.Item1,val));
                            //修改了终止宽度则表示读取的是精确线宽，设置全局线宽无效了。故清除全局线宽LineWeight；
                            ploy.LineWeight = " ";
                        }
                    },
                    new PropertyObserver()
                    {
                        Name="LineWight",
                        DisplayName="全局线宽",
                        CategoryName = "Geometry",
                        CategoryDisplayName = "几何图形",
                        Getter=(ele)=>
                        {
                            LcPolyLine ploy = (ele as LcPolyLine);
                            string str = ploy.LineWeight;
                            // A stored global width is parsed to a number; if it fails to parse,
                            // TryParse leaves 0.
                            if (!string.IsNullOrEmpty(str))
                            {
                                double valueDouble;
                                double.TryParse(str, out valueDouble);
                                return valueDouble;
                            }
                            else
                            {
                                TPoint(ploy);
                                return " ";
                            }
                        },
                        Setter = (ele,value) =>
                        {
                            LcPolyLine ploy = (ele as LcPolyLine);
                            value = string.Format("{0:N4}", value as string);
                            double widthDouble;
                            // Text that does not parse as a number leaves all widths as they were.
                            if (!double.TryParse(value.ToString(), out widthDouble))
                                return;
                            // A global width sets start and end width of every segment to the same
                            // value, and the raw text is then kept in LineWeight.
                            for (int i = 0; i < ploy.LineWidths.Count; i++)
                            {                              
                                ploy.LineWidths.SetLcItem(i, (widthDouble, widthDouble));
                            }
                            ploy.LineWeight = value.ToString();
                        }
                    },
                     new PropertyObserver()
                    {
                        Name="Length",
                        DisplayName="长度",
                        CategoryName = "Geometry",
                        CategoryDisplayName = "几何图形",
                        Getter=(ele)=>
                        {
                            LcPolyLine ploy = (ele as LcPolyLine);
                            // Length is shown as text with four decimals in the current culture's
                            // number format.
                            return string.Format("{0:N4}", ploy.Curve.Length);
                        }
                    },
                    new PropertyObserver()
                    {
                        Name="Close",
                        DisplayName="闭合",
                        CategoryName = "Geometry",
                        CategoryDisplayName = "几何图形",
                        PropType = PropertyType.Bool,
                         Getter=(ele)=>
                         {
                             LcPolyLine ploy = (ele as LcPolyLine);
                             return ploy.IsClosed;
                         },
                         Setter = (ele,value) =>
                         {
                             bool valueBool;
                             // Anything other than text bool.TryParse accepts leaves the closure
                             // unchanged.
                             if (!bool.TryParse(value.ToString(), out valueBool))
                                 return;
                             LcPolyLine ploy = (ele as LcPolyLine);
                             ploy.IsClosed = valueBool;
                         }
                    }
             };
            return new List<PropertyObserver>(observers);
        }

        ///    
        /// methods
        /// 

        public override void CreatePolyLine(List<Curve2d> polyCurves)
        {
            // Adds the given segments as a new polyline to the viewport's active element set.
            vportRt.ActiveElementSet.AddPolyline(polyCurves, false);
        }


        #region Ctrl Shift

        protected override void OnViewportKeyDown(KeyEventRuntime e)
        {
            // 17 is the standard key code for Control, so isCtrl stays true from key down to key
            // up.
            if (e.KeyCode == 17)
                isCtrl = true;
        }

        protected override void OnViewportKeyUp(KeyEventRuntime e)
        {
            if (e.KeyCode == 17)
                isCtrl = false;
        }

        /// <summary>
        /// When isCtrl is true the arc's direction is reversed in place; either way the same
        /// instance is returned. The parameter hides the isCtrl field, so the caller decides which
        /// value counts.
        /// </summary>
        public Arc2d CtrlShift(bool isCtrl, Arc2d arc2D)
        {
            if (isCtrl)
            {
                if (arc2D.IsClockwise)
                {
                    arc2D.IsClockwise = false;
                }
                else
                {
                    arc2D.IsClockwise = true;
                }
            }
            return arc2D;
        }

        #endregion

        public override List<TabButtonGroup> GetTabButtonGroups()
        {
            var groups = base.GetTabButtonGroups();

            // Appends one extra group after the base groups, whose three buttons run the explode,
            // add-vertex and remove-vertex commands named by each Name.
            var group = new TabButtonGroup()
            {
                Buttons = new List<TabButton>()
                {
                    new TabButton() { Name = "Explode", Text="分解多段线", IsCommand = true },
                    new TabButton() { Name = "ADDPOINT", Text="添加顶点", IsCommand = true },
                    new TabButton() { Name = "REMOVEPOINT", Text="删除顶点", IsCommand = true },
                }
            };
            groups.Add(group);

            return groups;
        }
    }
}
