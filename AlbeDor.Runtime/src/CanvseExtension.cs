/*
 * Builds a red marker shaped like an exclamation mark, a rounded bar over a small circle, hung
 * below a bounding box's max corner and scaled to the box. Both DrawUpdateFlag overloads take the
 * curves from GetUpdateFlagCurve and draw each one with UpdateFlagPen. One overload shifts the
 * curves by an offset. The other transforms them by a matrix when one is given.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    public static class CanvseExtension
    {
        public static readonly LcPaint UpdateFlagPen = new LcPaint() { Color = Color.Red, IsStroke = false };

        public static void DrawUpdateFlag(this LcCanvas2d canvas, Box2 boundingBox, Vector2 offset)
        {
            var curves = GetUpdateFlagCurve(boundingBox);
            foreach (var curve in curves)
            {
                canvas.DrawCurve(UpdateFlagPen, curve, offset);
            }
        }
        public static void DrawUpdateFlag(this LcCanvas2d canvas, Box2 boundingBox, Matrix3 matrix = null)
        {
            var curves = GetUpdateFlagCurve(boundingBox);
            foreach (var curve in curves)
            {
                if (matrix != null)
                {
                    canvas.DrawCurve(UpdateFlagPen, curve, matrix);
                }
                else
                {
                    canvas.DrawCurve(UpdateFlagPen, curve);
                }
            }
        }

        public static Curve2d[] GetUpdateFlagCurve(Box2 boundingBox)
        {
            // Only a box that is infinite in both width and height yields no curves; one infinite
            // side still produces a marker.
            if (Math.Abs(boundingBox.Width) == double.PositiveInfinity && Math.Abs(boundingBox.Height) == double.PositiveInfinity)
            {
                return Array.Empty<Curve2d>();
            }
            // The larger side divided by 20000 sets the size; a box 40000 wide gives scale 2, so r
            // is 400 and h is 2400.
            var flagScale = Math.Max(boundingBox.Width, boundingBox.Height) / 20000;
            var basePt = boundingBox.Max;
            if (double.IsNaN(flagScale))
            {
                basePt = boundingBox.Center;
            }
            // A NaN scale both moves the anchor to the center and falls back to 1, as does a zero
            // scale for a degenerate box.
            if (double.IsNaN(flagScale) || flagScale == 0)
            {
                flagScale = 1;
            }
            //第一段
            double r = 200 * flagScale;
            double h = 1200 * flagScale;
            var flag = new Polyline2d();
            // In local coordinates the closed capsule is 2r wide, spans x from 0 to 2r, and runs
            // from y 0 down to -(2r+h).
            flag.Curve2ds.AddRange(new Curve2d[]{
                new Line2d(){Start=new Vector2(r*2,-(r+h)),End=new Vector2(r*2,-r)},
                new Arc2d(){StartAngle=0,EndAngle=Math.PI, Radius=r,Center=new Vector2(r,-r) },
                new Line2d(){Start=new Vector2(0,-r),End=new Vector2(0,-(r+h))},
                new Arc2d(){StartAngle=Math.PI,EndAngle=Math.PI*2, Radius=r,Center=new Vector2(r,-(r+h)) },
                });
            flag.IsClosed = true;
            // Translating by basePt puts the local origin on the anchor, so the marker hangs below
            // and right of it.
            flag.Translate(basePt);
            //旗帆
            var flagCircle = new Circle2d()
            {
                Center = new Vector2(r, -(4 * r + h)),
                Radius = r
            };
            flagCircle.Translate(basePt);
            return new Curve2d[] { flag, flagCircle };
        }
    }
}
