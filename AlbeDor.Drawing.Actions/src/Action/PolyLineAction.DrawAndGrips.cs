/*
 * Draws the live preview of a polyline, rectangle or polygon while points are being entered, and
 * manages the grips used to edit a finished polyline. DrawTemp draws the shape under the cursor
 * and DrawAuxLines draws the orange guide and measuring lines; both choose a branch by checking
 * the PolyLine, Rectang and Polygon flags in that order. GetControlGrips builds grips through
 * GetPolyLineGrips and keeps them in the grips field. SetDragGrip reads that field when a drag
 * ends, so grips must be fetched before a drag is applied. CreateElement copies and scales an
 * existing polyline's curves and passes them to CreatePolyLine.
 */
using ThreeJs4Net;
using System.Collections.Generic;
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.Runtime;
using System;
using System.Linq;
using AlbeDor.MathLib.Offset;
using Polygon = AlbeDor.MathLib.Polygon2d;
using AlbeDor.Drawing.Actions;
using System.Reflection.Emit;

namespace AlbeDor.Drawing.Actions.Action
{
    public partial class PolyLineAction : Curve2dAction
    {
        /// <summary>
        /// Uses the first of PolyLine, Rectang or Polygon that equals 1; when none do, it only
        /// draws rubber-band lines from the insertion base points to the cursor.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            if (PointInputer == null) return;
            var endP = PointInputer?.InputP;
            var pen = GetAuxDrawPen();
            // In polyline mode, first draws the part already entered, then a preview of the next
            // segment from firstPoint to the cursor, using the current segment type and
            // CommandName.
            if (PolyLine == 1)
            {
                if (firstPoint== null) return;

                MathLib.Curve2d sCurve = null;
                // When IsGlobalOffSet is set and the polyline already has curves, the committed
                // part is drawn as an offset copy transformed by Matrix3; otherwise the raw curve
                // is drawn with an identity matrix.
                if (ViewportRuntime.IsGlobalOffSet&&CurrentPoly.PolyLine.Curve2ds.Count>0)
                {
                    MathLib.Polyline2d offsetPoly2D = OffsetApi.makeOffsetPolyline(CurrentPoly.PolyLine, true, ViewportRuntime.GlobalOffSetLength);
                    canvas.DrawCurve(pen, offsetPoly2D, Matrix3);
                }
                else
                {
                    canvas.DrawCurve(pen, CurrentPoly.Curve, new MathLib.Matrix3());
                }
                // p1 is the reference point used by the default arc branch below; it is taken from
                // the previous segment so that the new arc follows on from it.
                Vector2 p1 = new Vector2();
                Vector2 p2 = new Vector2();
                if (Segments.Count == 0)
                {
                    // With no segments yet, p1 lies 5 units left of firstPoint, so the reference
                    // direction is +X. For example, firstPoint (10,0) gives p1 (5,0).
                    p1 = new Vector2(firstPoint.X - 5, firstPoint.Y);
                }
                else if (Segments.LastOrDefault().Type == Curve2dType.Arc2d)
                {
                    // For a previous arc, p2 is the arc's end, and p1 is built by GetVerticalpoint
                    // from copies of the end, center and start points together with Angle.
                    MathLib.Arc2d line2d1 = Segments.LastOrDefault() as MathLib.Arc2d;
                    p2 = line2d1.Endp;
                    p1 = GetVerticalpoint(p2.Clone(), line2d1.Center.Clone(), line2d1.Startp.Clone(),Angle);
                }
                else
                {
                    // For a previous line, p1 and p2 are its start and end, so the direction p1→p2
                    // carries the line's direction into the next segment.
                    MathLib.Line2d line2d = Segments.LastOrDefault() as MathLib.Line2d;
                    p2 = line2d.End;
                    p1 = line2d.Start;
                }
                // Returns before building a preview segment when the cursor equals p2, the end of
                // the last segment; the committed part has already been drawn by then.
                if (Equals(p2, endP))
                    return;

                Arc2d arc = new Arc2d();
                // In arc mode, CommandName selects the Arc2d factory. In several branches, a null
                // secondPoint selects a variant that takes a stored value (radius, Angle, Length
                // or Angle1) in place of a second picked point.
                if (polyLineType == AlbeDor.Core.Elements.LcPolyLine.PlineSegmentType.Arc)
                {
                    if (CommandName == "S")
                    {
                        arc =Arc2d.CreateARC(firstPoint, secondPoint, endP);
                    }
                    else if (CommandName == "CE")
                    {
                        // The cursor is projected onto the circle around secondPoint that passes
                        // through firstPoint. For example, first (0,0), second (10,0) and cursor
                        // (10,5) give distance 10, normal (0,1) and endPoint (10,10).
                        double distance = Vector2.Distance(secondPoint, firstPoint);
                        Vector2 normal = (endP - secondPoint).Normalize();
                        Vector2 endPoint = secondPoint + normal * distance;

                        arc = Arc2d.CreatePCE(firstPoint, secondPoint, endPoint,false);
                        // The arc returned by CtrlShift replaces the one just built, and the
                        // isCtrl state is passed in. The same step follows most of the arc
                        // factories below.
                        arc = CtrlShift(isCtrl, arc);

                    }
                    else if (CommandName == "R")
                    {
                        if (secondPoint == null)
                        {
                            arc = Arc2d.CreatePER(firstPoint, endP, radius);
                        }
                        else
                        {
                            arc = Arc2d.CreatePER(firstPoint, endP, secondPoint);
                        }
                        arc = CtrlShift(isCtrl, arc);
                    }
                    else if (CommandName == "A")
                    {
                        if (secondPoint == null)
                        {
                            arc = Arc2d.CreatePEA(firstPoint, endP, Angle);
                        }
                        else
                        {
                            arc = Arc2d.CreatePEA(firstPoint, endP, secondPoint);
                        }
                        arc = CtrlShift(isCtrl, arc);
                    }
                    else if (CommandName == "D")
                    {
                        if (secondPoint == null)
                        {
                            arc = Arc2d.CreatePED(firstPoint, endP, Angle);
                        }
                        else
                        {
                            arc = Arc2d.CreatePED(firstPoint, endP, secondPoint);
                        }
                        arc = CtrlShift(isCtrl, arc);
                    }
                    else if (CommandName == "PCA")
                    {
                        arc = Arc2d.CreatePCA(firstPoint, secondPoint, endP);
                        arc = CtrlShift(isCtrl, arc);
                    }
                    else if (CommandName == "PCL")
                    {
                        if (secondPoint == null)
                        {
                            arc = Arc2d.CreatePCL(firstPoint, endP, Length);
                        }
                        else
                        {
                            arc = Arc2d.CreatePCL(firstPoint, secondPoint, endP);
                        }
                        arc = CtrlShift(isCtrl, arc);
                    }
                    else if( CommandName == "PRA")
                    {
                        if (secondPoint == null)
                        {
                            // pn lies on the +X ray from firstPoint, so a2 is the cursor's angle
                            // from +X. When the cursor is below firstPoint the angle is mirrored
                            // to 360 - a2, so a value of 90 for a cursor straight below becomes
                            // 270.
                            Vector2 pn = new Vector2(firstPoint.X + 5, firstPoint.Y);
                            double a2 = Line2d.AngleTo(firstPoint, pn, firstPoint, endP);
                            if (endP.Y < firstPoint.Y)
                            {
                                a2 = 360 - a2;
                            }
                            arc = Arc2d.CreatePRA(firstPoint, radius, Angle1,a2);
                        }
                        else
                        {
                            arc = Arc2d.CreatePRA(firstPoint, secondPoint, threePoint, endP);
                        }
                        arc = CtrlShift(isCtrl, arc);

                    }
                    else if (CommandName == "PAC")
                    {
                        if(secondPoint!=null)
                        {
                            // Writes the Angle field from the direction firstPoint→secondPoint, in
                            // degrees. Atan2 returns a value in -180..180, so a direction below
                            // firstPoint is shifted by 360: a direction of (1,-1) gives -45, which
                            // becomes 315. Because Angle is a field, the new value is kept after
                            // this draw.
                            Angle = Math.Atan2(secondPoint.Y - firstPoint.Y, secondPoint.X - firstPoint.X) * 180 / Math.PI;
                            if(secondPoint.Y<firstPoint.Y)
                            {
                                Angle = 360 +Angle;
                            }
                        }
                        arc = Arc2d.CreatePCA(firstPoint, endP, Angle);

                    }
                    else if (CommandName == "PAR")
                    {
                        if (secondPoint == null)
                        {
                            // The same angle measurement as the PRA branch: the cursor angle from
                            // +X, mirrored to 360 minus the angle when the cursor is below
                            // firstPoint.
                            Vector2 pn = new Vector2(firstPoint.X + 5, firstPoint.Y);
                            double arcA = Line2d.AngleTo(firstPoint, pn, firstPoint, endP);
                            if (endP.Y < firstPoint.Y)
                            {
                                arcA = 360 - arcA;
                            }
                            arc = Arc2d.CreatePRA(firstPoint, radius, Angle1,arcA);
                        }
                        else
                        {
                            arc = Arc2d.CreatePRA(firstPoint, threePoint, secondPoint, endP);
                        }
                    }
                    else
                    {
                        // The default arc uses the circle found from p1, firstPoint and the
                        // cursor. If no circle is found, a straight line is drawn and the method
                        // returns. Otherwise the side of the line firstPoint→cursor on which p1
                        // lies sets the direction: a positive result makes the arc clockwise.
                        var result = Circle2d.GetCircleBylinePoint(p1, firstPoint, endP);
                        if (result == null)
                        {
                            arc = null;
                            canvas.DrawLine(pen, firstPoint, endP);
                            return;
                        }
                        else
                        {
                            if (GeoUtil.PointLocationWithLine(p1, firstPoint, endP) > 0)
                            {
                                arc = Arc2d.CreatePCE(firstPoint, result.Item1, endP, false);
                                arc.IsClockwise = true;
                            }
                            else
                            {
                                arc = Arc2d.CreatePCE(firstPoint, result.Item1, endP, false);
                                arc.IsClockwise = false;
                            }
                        }
                    }

                    // If arc is null here, sCurve keeps its earlier value.
                    if (arc != null)
                    {
                            sCurve = arc;
                    }
                }
                else
                {
                    sCurve = new MathLib.Line2d(firstPoint, endP);
                }
                // Wraps the preview segment in a one-curve Polyline2d so that the (startWidth,
                // endWidth) pair is drawn with it.
                var pL = new AlbeDor.MathLib.Polyline2d { Curve2ds = new List<Curve2d> { sCurve } };
                pL.LineWidths = new List<(double, double)> { (startWidth, endWidth) };
                // With the global offset on, the preview centerline is drawn in gray and its
                // offset copy with the pen. Gray connectors are then drawn from the centerline's
                // start and end to the offset copy's start and end.
                if (ViewportRuntime.IsGlobalOffSet)
                {
                    canvas.DrawCurve(Constants.AuxGrayPaint, pL, Matrix3);
                    Curve2d firstCurve = pL.Curve2ds.First();
                    Curve2d lastCurve = pL.Curve2ds.Last();
                    Vector2 p11 = GetPoint(firstCurve, true);
                    Vector2 p22 = GetPoint(lastCurve, false);
                    Polyline2d tempP2ds = OffsetApi.makeOffsetPolyline(pL, true, ViewportRuntime.GlobalOffSetLength);
                    canvas.DrawCurve(pen, tempP2ds, Matrix3);
                    Curve2d newfirst = tempP2ds.Curve2ds.First();
                    Curve2d newlast = tempP2ds.Curve2ds.Last();
                    Vector2 newp11 = GetPoint(newfirst, true);
                    Vector2 newp22 = GetPoint(newlast, false);
                    canvas.DrawLine(Constants.AuxGrayPaint, p11, newp11, Matrix3);
                    canvas.DrawLine(Constants.AuxGrayPaint, p22, newp22, Matrix3);
                }
                else
                {
                    canvas.DrawCurve(pen, pL, new MathLib.Matrix3());
                }
            }
            else if (Rectang == 1)
            {
                // Rectangle points are converted to UCS first, and corners are converted back to
                // WCS before drawing. The first branch applies when R is 1 and r is not. In that
                // branch RecRotateP is captured on the first call and then kept, so the rectangle
                // stays fixed while the cursor sets FMatrix3 and Matrix3.
                if (firstPoint != null)
                {
                    var p1 = vportRt.ConvertWcsToUcs(firstPoint);
                    var p2 = vportRt.ConvertWcsToUcs(this.PointInputer?.InputP);
                    if (R == 1 && r != 1)
                    {
                        if (RecRotateP == null)
                        {
                            RecRotateP = p2;
                        }
                        FMatrix3 = AlbeDor.MathLib.Rect2d.FPRRectang(p1, p2);
                        Matrix3 = AlbeDor.MathLib.Rect2d.PRRectang(p1, p2);
                        // Corners come from the min/max of p1 and RecRotateP: rp2 is top-left and
                        // rp4 is bottom-right. rp1 and rp3 are the remaining corners, and all four
                        // go through Matrix3 before the change back to WCS.
                        var rp2 = new Vector2(Math.Min(p1.X, RecRotateP.X), Math.Max(p1.Y, RecRotateP.Y));
                        var rp4 = new Vector2(Math.Max(p1.X, RecRotateP.X), Math.Min(p1.Y, RecRotateP.Y));
                        var rp1 = new Vector2(rp4.X, rp2.Y);
                        var rp3 = new Vector2(rp2.X, rp4.Y);
                        rp2 = vportRt.ConvertUcsToWcs(Matrix3.MultiplyPoint(rp2));
                        rp4 = vportRt.ConvertUcsToWcs(Matrix3.MultiplyPoint(rp4));
                        rp1 = vportRt.ConvertUcsToWcs(Matrix3.MultiplyPoint(rp1));
                        rp3 = vportRt.ConvertUcsToWcs(Matrix3.MultiplyPoint(rp3));
                        canvas.DrawLine(pen, rp2, rp1);
                        canvas.DrawLine(pen, rp1, rp4);
                        canvas.DrawLine(pen, rp4, rp3);
                        canvas.DrawLine(pen, rp3, rp2);
                    }
                    else if (r == 1)
                    {
                        // When r is 1, the cursor is first mapped through FMatrix3 before the
                        // corners are built. The corners are then transformed by Matrix3 and
                        // changed back to WCS, as above.
                        var NP2 = FMatrix3.MultiplyPoint(p2);
                        var op2 = new Vector2(Math.Min(p1.X, NP2.X), Math.Max(p1.Y, NP2.Y));
                        var op4 = new Vector2(Math.Max(p1.X, NP2.X), Math.Min(p1.Y, NP2.Y));
                        var op1 = new Vector2(op4.X, op2.Y);
                        var op3 = new Vector2(op2.X, op4.Y);
                        op2 = vportRt.ConvertUcsToWcs(Matrix3.MultiplyPoint(op2));
                        op4 = vportRt.ConvertUcsToWcs(Matrix3.MultiplyPoint(op4));
                        op1 = vportRt.ConvertUcsToWcs(Matrix3.MultiplyPoint(op1));
                        op3 = vportRt.ConvertUcsToWcs(Matrix3.MultiplyPoint(op3));
                        canvas.DrawLine(pen, op2, op1);
                        canvas.DrawLine(pen, op1, op4);
                        canvas.DrawLine(pen, op4, op3);
                        canvas.DrawLine(pen, op3, op2);
                    }
                    else
                    {
                        if (isRecBySize)//按长宽的方式画矩形
                        {
                            // In size mode, GetRecWidHei signs Width and Length by the cursor's
                            // quadrant. LWRectang receives fpUcs with the second tuple item first,
                            // then the first.
                            var widHei = GetRecWidHei(p1, p2, Width, Length);
                            List<Curve2d> curves = MathLib.Rect2d.LWRectang(fpUcs, widHei.Item2, widHei.Item1);
                            canvas.DrawCurves(pen, curves);
                        }
                        else
                        {
                            // Min/max makes the corners independent of drag direction. For
                            // example, p1 (0,0) and p2 (4,-3) give p2f (0,0), p2s (4,-3), p2t
                            // (4,0) and p2fv (0,-3).
                            var p2f = new Vector2(Math.Min(p1.X, p2.X), Math.Max(p1.Y, p2.Y));
                            var p2s = new Vector2(Math.Max(p1.X, p2.X), Math.Min(p1.Y, p2.Y));
                            var p2t = new Vector2(p2s.X, p2f.Y);
                            var p2fv = new Vector2(p2f.X, p2s.Y);
                            canvas.DrawLine(pen, p2f, p2t);
                            canvas.DrawLine(pen, p2t, p2s);
                            canvas.DrawLine(pen, p2s, p2fv);
                            canvas.DrawLine(pen, p2fv, p2f);
                        } 
                    }
                }
            }
            else if (Polygon == 1)
            {
                // Polygon mode replaces Segments on every draw. With Center and InCircle both set,
                // the radius is the distance from the cursor to Center, and "I" or "C" picks
                // ICreateCenter or CCreateCenter. Each segment is cast to Line2d when drawn.
                var p2 = this.PointInputer?.InputP;
                if (Center != null && InCircle != null)
                {
                    
                    if (InCircle == "I")
                    {
                        this.Segments = Polygon2d.ICreateCenter(Sides, Center, Vector2.Distance(p2, Center), p2)?.ToLcList();
                    }
                    if (InCircle == "C")
                    {
                        this.Segments = Polygon2d.CCreateCenter(Sides, Center, Vector2.Distance(p2, Center), p2)?.ToLcList();
                    }
                    if (Segments != null)
                    {
                        foreach (var curve in Segments)
                        {
                            canvas.DrawLine(pen, (curve as MathLib.Line2d).Start, (curve as MathLib.Line2d).End);
                        }
                    }
                }
                else if (firstPoint != null)
                {
                    // Without a center, the polygon is built from firstPoint and the cursor
                    // through CreateSide.
                    this.Segments = Polygon2d.CreateSide(Sides, firstPoint, p2).ToLcList();
                    if (Segments != null)
                    {
                        foreach (var curve in Segments)
                        {
                            canvas.DrawLine(pen, (curve as MathLib.Line2d).Start, (curve as MathLib.Line2d).End);
                        }
                    }
                }
            }
            else
            {
                // Draws a line from insertBaseP to the cursor. When insertBaseSP and insertBaseEP
                // are both set, it also draws a two-line path from one to the other through the
                // cursor.
                if (insertBaseP != null)
                {
                    if (insertBaseSP != null&& insertBaseEP != null)
                    {
                        canvas.DrawLine(pen, insertBaseSP, endP);
                        canvas.DrawLine(pen, endP, insertBaseEP);
                    }
                    canvas.DrawLine(pen, insertBaseP, endP);
                }
            }
        }
        /// <summary>
        /// Returns a copy of a curve's start or end. For an arc with no stored Startp or Endp, the
        /// point is computed from Center, the start or end angle, and Radius. Curves that are
        /// neither a line nor an arc give a default new Vector2().
        /// </summary>
        public Vector2 GetPoint(MathLib.Curve2d cur, bool start)
        {
            if (cur is MathLib.Line2d line)
            {
                if (start) return (cur as MathLib.Line2d).Start.Clone();
                else return (cur as MathLib.Line2d).End.Clone(); ;
            }
            else if (cur is MathLib.Arc2d arc)
            {
                if (start)
                {
                    MathLib.Arc2d arc2d = cur as MathLib.Arc2d;
                    if (arc2d.Startp != null) return arc2d.Startp.Clone();
                    else return Arc2d.GetArcPoint(arc2d.Center, arc2d.StartAngle, arc2d.Radius).Clone();
                }
                else
                {
                    MathLib.Arc2d arc2d = cur as MathLib.Arc2d;
                    if (arc2d.Endp != null)
                        return arc2d.Endp.Clone();
                    else return Arc2d.GetArcPoint(arc2d.Center, arc2d.EndAngle, arc2d.Radius).Clone();
                }
            }
            return new Vector2();
        }
        /// <summary>
        /// Draws the orange guide lines and the measuring lines for the current mode. The offsets
        /// of 60 and -60 are divided by the viewport Scale.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            if (PointInputer == null) return;
            var endP = PointInputer?.InputP;
            if (PolyLine == 1)
            {
                if (polyLineType == AlbeDor.Core.Elements.LcPolyLine.PlineSegmentType.Arc)
                {
                    // For the S, CE and PCA arc commands, the guide runs from secondPoint to the
                    // cursor. For the other arc commands it runs from firstPoint, but only when
                    // firstPoint is set.
                    if (CommandName == "S"|| CommandName == "CE" || CommandName == "PCA")
                    {
                        canvas.DrawLine(Constants.AuxOrangePaint, secondPoint, endP);
                    }
                    else  if(firstPoint != null)
                    {
                        canvas.DrawLine(Constants.AuxOrangePaint, firstPoint, endP);
                    }
                }
                if (firstPoint != null)
                {
                    // The measuring line and angle marker run from firstPoint to the cursor in
                    // both line and arc mode.
                    DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, firstPoint, endP);
                    DrawingGauxiliaryAngle(canvas, firstPoint, endP);
                }

            }
            else if((Polygon == 1))
            {
                if (Center != null && InCircle != null)
                {
                    if (InCircle == "I")
                    {
                        canvas.DrawLine(Constants.AuxOrangePaint, Center, endP);
                        DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, Center, endP);
                        // Polygon guides clear AuxiliaryArc2D, while the rectangle branch below
                        // sets it to a new Arc2d.
                        ElementAction.AuxiliaryArc2D = null;
                    }
                    if (InCircle == "C")
                    {
                        canvas.DrawLine(Constants.AuxOrangePaint, Center, endP);
                        DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, Center, endP);
                        ElementAction.AuxiliaryArc2D = null;
                    }
                }
            }
            else if (Rectang == 1)
            {
                if (firstPoint != null)
                {
                    // Measures the rectangle's horizontal edge at the cursor's Y, keeping the
                    // returned line in RectLengthLine2D. It then measures the vertical edge at the
                    // cursor's X; both use a -60 offset.
                    ElementAction.RectLengthLine2D=DrawingGauxiliaryLine(canvas, -60 / vportRt.Viewport.Scale, new Vector2(firstPoint.X, endP.Y), endP);
                    DrawingGauxiliaryLine(canvas, -60 / vportRt.Viewport.Scale, endP, new Vector2(endP.X, firstPoint.Y));

                    ElementAction.AuxiliaryArc2D = new Arc2d();
                }
            }
        }
        private (double, double) GetRecWidHei(Vector2 firstPoint, Vector2 MovePoint, double Width, double Length)
        {
            // The direction firstPoint→MovePoint is turned into degrees in 0..360 by adding 360
            // and taking the remainder. For example, (-1,-1) gives -135, which becomes 225.
            var ag1 = (Math.Atan2(MovePoint.Y - firstPoint.Y, MovePoint.X - firstPoint.X) * 180 / Math.PI + 360) % 360;
            double wid = Width;
            double hei = Length;
            // Signs by range: [0,90) keeps both positive, [90,180) negates hei, [180,270) negates
            // both, and [270,360) negates wid. A value of 225 therefore returns (-Width, -Length).
            if (ag1 >= 90 && ag1 < 180)
            {
                hei = -hei;
            }
            if (ag1 >= 180 && ag1 < 270)
            {
                wid = -wid;
                hei = -hei;
            }
            if (ag1 >= 270 && ag1 < 360)
            {
                wid = -wid;
            }
            return (wid, hei);
        }
        public override void CreateElement(LcElement element, double scaleFactor, Matrix3 matrix)
        {
            // Each curve of the source polyline is cloned, then scaled with scaleFactor about
            // matrix. The new list goes to CreatePolyLine.
            var polyline = (element as AlbeDor.Core.Elements.LcPolyLine).PolyLine;
            List<Curve2d> pList = new List<Curve2d>();
            foreach (var cur in polyline.Curve2ds)
            {
                var curve = cur.Clone().Scale(scaleFactor, matrix);
                pList.Add(curve);
            }
            CreatePolyLine(pList);
        }
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            // The grips field keeps this list for SetDragGrip. When the polyline sits in an
            // LcGroup, it is also marked selected, selection-changed and dirty with
            // DirtyType.Change.
            grips = new List<ControlGrip>();
            var pline = (element as AlbeDor.Core.Elements.LcPolyLine);
            grips = GetPolyLineGrips(pline.Curve2ds.ToList(), pline).ToList();
            if(pline.Parent is LcGroup)
            {
                AlbeDor.Core.Elements.LcPolyLine element1 = (AlbeDor.Core.Elements.LcPolyLine)element;
                element1.IsSelected = true;
                element1.IsSelectChange = true;
                element1.DirtyType = AlbeDor.Core.DirtyType.Change;
            }
            return grips.ToArray();
        }
        /// <summary>
        /// 获取多段线夹点
        /// </summary>
        public static ControlGrip[] GetPolyLineGrips(List<Curve2d> curves, AlbeDor.Core.LcElement element,bool isAddEnd=true,bool isAddMid=true)
        {
            // Adds grips per curve in the order start, mid, end. Names join the curve kind, its
            // index and the role, such as "Line0Start" or "Arc1Mid", and Index holds the curve's
            // position. isAddEnd and isAddMid switch the end and mid grips off.
            List<ControlGrip> grips = new List<ControlGrip>();

            string name = "";
            for (int i=0;i<curves.Count;i++)
            {
                MathLib.Curve2d curve = curves[i]; 
                //获取线条的起始点与终点
                Vector2 e = AlbeDor.Core.Elements.LcPolyLine.GetStart(curve);
                Vector2 f = AlbeDor.Core.Elements.LcPolyLine.GetEnd(curve);
                Vector2 g = new Vector2();
                if (curve.Type == MathLib.Curve2dType.Line2d)
                {
                    //计算线段的中点
                    g = new Vector2((e.X + f.X) / 2, (e.Y + f.Y) / 2);
                    name = "Line";
                }
                else if (curve is Arc2d arc)
                {
                    //计算圆弧的中点
                    g = arc.GetMidPoint(arc.IsClockwise);
                    name = "Arc";
                }

                if (isAddEnd)
                {
                    ControlGrip item = new ControlGrip()
                    {
                        Element = element,
                        Name = name + i.ToString() + "Start",
                        Position = e,
                        Index = i
                    };
                    //将起始夹点存储
                    grips.Add(item);
                }
                if (isAddMid)
                {
                    ControlGrip item = new ControlGrip()
                    {
                        Element = element,
                        Name = name + i.ToString() + "Mid",
                        Position = g,
                        Index = i
                    };
                    //将中点存储
                    grips.Add(item);
                }
                if (isAddEnd)
                {
                    ControlGrip item = new ControlGrip()
                    {
                        Element = element,
                        Name = name + i.ToString() + "End",
                        Position = f,
                        Index = i
                    };
                    //将终点夹点存储
                    grips.Add(item);
                }  
            }
            // The center grip's position is the center-of-gravity point of the curve points
            // returned by GetCurvePsWithoutSimpleP. It is computed before the closure test, but
            // only stored if that test passes.
            var p1 = AlbeDor.MathLib.Curve2d.GetCenterOfGravityPoint(MathLib.Curve2d.GetCurvePsWithoutSimpleP(curves));
            ControlGrip cen = new ControlGrip()
            {
                Element = element,
                Name = "Center",
                Position = p1,
            };
            //获取一个封闭线条,将一个中心夹点存储
            if (curves.Count != 0)
            {
                // The center grip is added only when the last curve's final point equals the first
                // curve's first point, using Equals.
                if (((curves.LastOrDefault().GetPoints(1, 1.0).LastOrDefault()).Equals(curves.FirstOrDefault().GetPoints(1, 1.0).FirstOrDefault())))
                    grips.Add(cen);
            }
            return grips.ToArray();
        }
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var p2d = element as AlbeDor.Core.Elements.LcPolyLine;
            // Calls made while the drag is in progress only record the grip name and position. The
            // call with isEnd set rebuilds Curve2ds through GetDragCurves. That call passes the
            // grips from GetControlGrips, the recorded name and position, the final position and
            // IsClosed.
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
                return;
            }
            p2d.Curve2ds =GetDragCurves(grips, _gripName, _position,vportRt, p2d.Curve2ds.ToList(), grip, position, isEnd, p2d.IsClosed, out var newEndPs).ToLcListCurve();
        }

    }
}
