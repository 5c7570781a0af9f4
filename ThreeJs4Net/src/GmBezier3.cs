/*
 * Describes a cubic Bézier curve with two control points and evaluates points and unit tangents on
 * it. The parameter and weights are computed as float.
 */
using AlbeDor.MathLib;
using System;

namespace ThreeJs4Net
{
    public class GmBezier3 : GmCurve
    {
        public Vector3 start;
        public Vector3 end;
        public Vector3 ctrl1;
        public Vector3 ctrl2;
        public GmBezier3(double startX, double startY, double endX, double endY,
           double ctrlX1, double ctrlY1, double ctrlX2, double ctrlY2) : base(GmCurveType.Bezier3)
        {
            start = new Vector3(startX, startY);
            end = new Vector3(endX, endY);
            ctrl1 = new Vector3(ctrlX1, ctrlY1);
            ctrl2 = new Vector3(ctrlX2, ctrlY2); 
        }
        /// <summary>
        /// Bernstein weights (1-t)³, 3(1-t)²t, 3(1-t)t² and t³; for example, t=0.5 gives 1/8, 3/8,
        /// 3/8 and 1/8.
        /// </summary>
        public Vector3 getPoint( float t)
        {
            float oneT = 1 - t;
            float t2 = t * t;
            float oneT2 = oneT * oneT;
            float oneT3 = oneT2 * oneT;
            float t3 = t2 * t;

            Vector3 vec = start.Clone().MulScalar(oneT3);
            vec.Add(ctrl1.Clone().MulScalar(3 * oneT2 * t));
            vec.Add(ctrl2.Clone().MulScalar(3 * oneT * t2));
            vec.Add(end.Clone().MulScalar(t3));
            return vec;
        }
        /// <summary>
        /// Derivative of the cubic, scaled to unit length; at t=0 it reduces to 3(ctrl1−start),
        /// which points from start toward ctrl1.
        /// </summary>
        public Vector3 getTangent( float t)
        {
            float oneT = 1 - t;
            float oneT2 = oneT * oneT;
            float oneTt = t * oneT;
            float t2 = t * t;

            Vector3 vec = start.Clone().MulScalar(-3 * oneT2);
            vec.Add(ctrl1.Clone().MulScalar(3 * (oneT2 - 2 * oneTt)));
            vec.Add(ctrl2.Clone().MulScalar(3 * (2 * oneTt - t2)));
            vec.Add(end.Clone().MulScalar(3 * t2));
            return vec.Normalize();
        }
    }
}
