using System;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// Closest points between two curves, found by sampling one curve, projecting onto the other,
    /// and refining by alternate projection.
    /// </summary>
    internal class RegionCurvePairComputing
    {
        private const int SampleCount = 64;
        private const int RefineSteps = 20;

        /// <summary>
        /// Parameters of the closest pair of points: param1 on curve1, param2 on curve2. Unbounded
        /// curves are sampled over ±1e6 of their parameter range.
        /// </summary>
        public static void getClosestPointTo(RegionCurve curve1, RegionCurve curve2, ref double param1, ref double param2, CommonTol tol = null)
        {
            tol ??= CommonTol.GlobalTol();
            RegionInterval interval = new RegionInterval();
            curve1.getInterval(ref interval);
            double lower = interval.isBoundedBelow() ? interval.lowerBound() : -1e6;
            double upper = interval.isBoundedAbove() ? interval.upperBound() : 1e6;

            double bestDist = double.MaxValue;
            double best1 = lower, best2 = 0;
            for (int i = 0; i <= SampleCount; i++)
            {
                double t = lower + (upper - lower) * i / SampleCount;
                var p = curve1.evalPoint(t);
                double s = curve2.getClosestPointTo(p, tol);
                double d = p.distanceTo(curve2.evalPoint(s));
                if (d < bestDist)
                {
                    bestDist = d;
                    best1 = t;
                    best2 = s;
                }
            }

            for (int i = 0; i < RefineSteps; i++)
            {
                double t = curve1.getClosestPointTo(curve2.evalPoint(best2), tol);
                double s = curve2.getClosestPointTo(curve1.evalPoint(t), tol);
                double d = curve1.evalPoint(t).distanceTo(curve2.evalPoint(s));
                if (d >= bestDist - tol.equalPoint() * 1e-3)
                {
                    if (d < bestDist) { best1 = t; best2 = s; bestDist = d; }
                    break;
                }
                best1 = t;
                best2 = s;
                bestDist = d;
            }

            param1 = best1;
            param2 = best2;
        }
    }
}
