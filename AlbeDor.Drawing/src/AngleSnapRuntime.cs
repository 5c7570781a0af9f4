/*
 * Snaps a direction taken from a fixed input point to the nearest multiple of 15 degrees, and
 * draws a clock-like guide of 24 ticks around that point. MouseMove projects the mouse onto the
 * snapped ray. DrawClock draws the circle and ticks with a shared pen anchored at InputP. Both do
 * nothing until InputP is set.
 */
using ThreeJs4Net;
using System;

namespace AlbeDor.Drawing
{
    using AlbeDor.MathLib;
    using static System.Math;
    //角度捕捉
    public class AngleSnapRuntime
    {
        ViewportRuntime vprotRt;
        public AngleSnapRuntime(ViewportRuntime vportRt)
        {
            this.vprotRt = vportRt;
        }

        LcPaint AngleSnapPen = new LcPaint() { Color = new Color(0xffffff, -1) };
        public bool SnapOff;//关闭捕捉状态
        public Vector2 InputP;//输入的点

        /// <summary>
        /// Divides the mouse direction angle by a 15-degree step, rounds it, and multiplies back.
        /// The mouse offset is then projected onto that unit direction, so snapP lies on the
        /// snapped ray. Example: 20 degrees gives 20/15 = 1.33, which rounds to 1, so snapAngle is
        /// 15 degrees. The outputs stay NaN and null when there is no viewport or input point.
        /// </summary>
        public void MouseMove(Vector2 mousePoint,out double snapAngle,out Vector2 snapP)
        {
            snapAngle = double.NaN;
            snapP = null;
            if (vprotRt == null || InputP == null) return;
            var mouseAngle = (mousePoint-InputP).Normalize().Angle();
            var step = MathEx.DegToRad(15);
            var  d = Round((mouseAngle )/step);
            snapAngle= step*d;
            var snapEnd = new Vector2(1, 0).RotateAround(new Vector2(), snapAngle);
            var snapLen = Vector2.Dot(mousePoint - InputP, snapEnd);
            snapP=InputP+snapEnd * snapLen;
        }
        public void DrawClock(LcCanvas2d canvas)
        {
            var p= InputP;
            if (p == null) return;
            int r = 60;
            int tickLen = 25;
            int smallTickLen = 15;
            AngleSnapPen.SizeByPixelAnchor = p;
            var circle = Circle2d.CreateCR(p, r);
            canvas.DrawCurve(AngleSnapPen, circle);
            // Each tick is a horizontal segment centred on the radius and rotated into place. With
            // integer division, tickLen/2 is 12, so a long tick runs from 48 to 73 units from p.
            Vector2 start =p + new Vector2(r- tickLen/2, 0);
            Vector2 end =start+ new Vector2(tickLen, 0);
            Vector2 smallStart = p + new Vector2(r - smallTickLen / 2, 0);
            Vector2 smallEnd = smallStart + new Vector2(smallTickLen , 0);

            // The 24 ticks are 15 degrees apart, matching the snap step. Indices 0, 6, 12 and 18
            // (0, 90, 180 and 270 degrees) get the longer tick.
            for (int i = 0; i < 24; i++)
            {
                var angle = (2 * Math.PI) * i/24;
                var matrix = new Matrix3().MakeRotationAround(p, angle);
                Vector2 s, e;
                if (i == 0 || i == 6 || i == 12 || i == 18)
                {
                    s = start.Clone().ApplyMatrix3(matrix);
                    e = end.Clone().ApplyMatrix3(matrix);
                }
                else
                {
                    s = smallStart.Clone().ApplyMatrix3(matrix);
                    e = smallEnd.Clone().ApplyMatrix3(matrix);
                }
                var line = new Line2d(s,e);
                canvas.DrawCurve(AngleSnapPen,line);

            }
        }
    }

}
