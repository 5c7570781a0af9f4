/*
 * Describes a quadratic Bézier curve in the XY plane and evaluates points and unit tangents on it.
 * Only X and Y are computed.
 */
using AlbeDor.MathLib;
using System;

namespace ThreeJs4Net
{
    public class GmBezier2 : GmCurve
    {
        public Vector3 start;
        public Vector3 end;
        public Vector3 ctrl;
        public GmBezier2(double startX, double startY, double endX, double endY, double ctrlX, double ctrlY):base(GmCurveType.Bezier2)
        {
            start=new Vector3(startX, startY);
            end=new Vector3(endX, endY);
            ctrl=new Vector3(ctrlX, ctrlY);
        }
        /// <summary>
        /// Uses the weights (1-t)², 2t(1-t) and t²; for example, t=0.5 gives 0.25·start + 0.5·ctrl
        /// + 0.25·end.
        /// </summary>
        public Vector3 getPoint(double t)
        {
            Vector3 vec = new Vector3();
            double oneT = 1 - t;
            double oneT2 = oneT * oneT;
            vec.X = start.X * oneT2 + 2 * ctrl.X * t * oneT + end.X * t * t;
            vec.Y= start.Y * oneT2 + 2 * ctrl.Y * t * oneT + end.Y * t * t;    
            return vec;      
        }
        /// <summary>
        /// Expanded derivative 2(1-t)(ctrl-start)+2t(end-ctrl), normalized; at t=0 it points from
        /// start toward ctrl.
        /// </summary>
        public Vector3 getTangent(double t)
        {
            return new Vector3()
            {
                X = start.X * 2 * (1 - t) * (-1) + 2 * ctrl.X * (1 - t - t) + end.X * 2 * t,
                Y = start.Y * 2 * (1 - t) * (-1) + 2 * ctrl.Y * (1 - t - t) + end.Y * 2 * t
            }.Normalize();
        }
    }
}
