/*
 * Cuts from a 2D arc the part covered by an eraser arc on the same circle, treating both as ranges
 * of angle; any other curve is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    public static class WipeArc2d
    {
		#region 最外层入口
		//第一个Curve2d为擦除曲线
		public static List<Curve2d> Wipe(Arc2d wipeLine, Curve2d lb)
        {
            if (lb is Arc2d newlb)
            {
                return wipeLine.Wipe(newlb);
            }


            return new List<Curve2d>() { lb };
        }
		#endregion

		/// <summary>
		/// Tolerances are read from WipeCurve's static settings, so changing those changes this
		/// class too.
		/// </summary>
		public static double DirEps {
			get => WipeCurve.DirEps;
		}
		public static double DistEps {
			get => WipeCurve.DistEps;
		}
		public static List<Curve2d> Wipe(this Arc2d wipeArc, Arc2d arc)
        {
            double distEps = WipeArc2d.DistEps;
            // Only arcs whose centre and radius match within DistEps can overlap; angles are
            // compared as plain numbers, with no wrapping around 2π.
            if (wipeArc.Center.Vec2EQ(arc.Center, distEps) && wipeArc.Radius.FloatEQ(arc.Radius,distEps)) {
                double line1Min = arc.StartAngle;
                double line1Max = arc.EndAngle;
                double line2Min = wipeArc.StartAngle;
                double line2Max = wipeArc.EndAngle;
                // An eraser turning the other way covers the same angles from its end to its
                // start, so its bounds are swapped and both arcs are compared in the same sense.
                if (wipeArc.IsClockwise != arc.IsClockwise) {//逆时针象限
                    line2Min = wipeArc.EndAngle;
                    line2Max = wipeArc.StartAngle;
                }

                if (line2Min <= line1Min && line2Max >= line1Max) {//擦除线包含被擦除线
                    return new List<Curve2d>();
                }
                if (line2Min > line1Max || line2Max < line1Min)//完全不重合
                {
                    // The input arc itself is returned, not a copy.
                    return new List<Curve2d>() { arc };
                }

                // The four sorted bounds split the range into three spans: spans inside the eraser
                // are dropped, spans inside the arc are kept, and touching spans are merged.
                // Example: arc 0–3 with eraser 1–2 gives arcs 0–1 and 2–3.
                List<double> numList = new List<double>()
                {
                    line1Min,
                    line1Max,
                    line2Min,
                    line2Max
                };

                numList.Sort();
                List<Curve2d> ret = new List<Curve2d>();

                for (int i = 0; i < 3; ++i) {
                    var N1 = numList[i];
                    var N2 = numList[i + 1];

                    if (N1 >= line2Min && N1 < line2Max && N2 >= line2Min && N2 <= line2Max) {
                        continue;
                    }

                    if (N1 < line1Max && N2 > line1Min &&
                       (N1 >= line1Min && N1 <= line1Max && N2 >= line1Min && N2 <= line1Max))
                    {
                        if (ret.LastOrDefault() is Arc2d aa && aa.EndAngle.FloatEQ(N1,distEps)) {
                            aa.EndAngle = N2;
                        }
                        else {
                            ret.Add(new Arc2d(N1, N2, arc.Center.Clone(), arc.Radius, arc.IsClockwise));
                        }
                    }
                }
                return ret;
            }


            return new List<Curve2d> { arc };
        }
    }
}
