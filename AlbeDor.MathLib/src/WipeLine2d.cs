/*
 * Cuts from a 2D line the part covered by a collinear eraser line, working with positions along
 * the erased line; other inputs come back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    public static class WipeLine2d
    {
        #region 最外层入口
        //第一个Curve2d为擦除曲线
        public static List<Curve2d> Wipe(Line2d wipeLine, Curve2d lb)
        {
            if (lb is Line2d newlb)
            {
                return wipeLine.Wipe(newlb);
            }

            return new List<Curve2d>() { lb };
        }
		#endregion

		public static double DirEps {
			get => WipeCurve.DirEps;
		}
		public static double DistEps {
			get => WipeCurve.DistEps;
		}

		//内部调用 假设后者与被擦除线同向
		public static List<Curve2d> Wipe(this Line2d wipeLine, Line2d line)
        {
            Vector2 wipeDIr = wipeLine.Dir;
            Vector2 lineDir = line.Dir;

            double dirEps = WipeLine2d.DirEps;	   //方向判断精度
            double distEps = WipeLine2d.DistEps;		//长度精度
            // Collinear here means the directions are parallel within DirEps and line.Start lies
            // within DistEps of the eraser.
            if (wipeDIr.Cross(lineDir).FloatEQ(0, dirEps) &&
                wipeLine.DistanceTo(line.Start).FloatEQ(0, distEps)) {
                // The eraser's ends are projected onto lineDir from line.Start, and the erased
                // line spans 0 to Length. The eraser's own direction does not matter, since only
                // the min and max are used.
                var len1 = (wipeLine.Start - line.Start).Dot(lineDir);
                var len2 = (wipeLine.End - line.Start).Dot(lineDir);

                double r1 = 0;
                double r2 = line.Length;
                double min_len = Math.Min(len1, len2);
                double max_len = Math.Max(len1, len2);

                if (min_len.FloatLE(0, distEps) && max_len.FloatGE(r2, distEps)) {
                    return new List<Curve2d>() ;
                }


                List<Curve2d> ret = new List<Curve2d>();
                // Points stay null until a span is kept, then are built once from its positions.
                List<(double, Vector2)> numList = new List<(double, Vector2)>()
                {
                    (len1,null),
                    (len2,null),
                    (r1,null),
                    (r2,null)
                };
                numList.Sort();

                for (int i = 0; i < 3; ++i) {
                    (double len, Vector2 pt) N1 = numList[i];
                    (double len, Vector2 pt) N2 = numList[i + 1];

                    if (N1.len >= r2 || N2.len < r1) {
                        continue;
                    }

                    if (N1.len >= min_len && N1.len < max_len && N2.len >= min_len && N2.len <= max_len) {
                        continue;
                    }


                    if ((N1.len >= r1 && N1.len <= r2) ||
                    (N2.len >= r1 && N2.len <= r2)) {
                        if (N1.pt == null) {
                            N1.pt = line.Start.Clone().AddScaledVector(lineDir, N1.len);
                            numList[i] = N1;
                        }

                        if (N2.pt == null) {
                            N2.pt = line.Start.Clone().AddScaledVector(lineDir, N2.len);
                            numList[i + 1] = N2;
                        }


                        if (ret.LastOrDefault() is Line2d ll && ll.End.Vec2EQ(N1.pt, distEps)) {
                            ll.End = N2.pt;
                        }
                        else {
                            ret.Add(new Line2d(N1.pt, N2.pt));
                        }

                    }
                }
                return ret;
            }


            // Non-collinear input returns the same line instance.
            return new List<Curve2d> { line };
        }
    }
}
