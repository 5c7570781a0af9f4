using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;


namespace AlbeDor.MathLib
{
    /// <summary>
    /// 2D曲线擦除
    /// 有向擦除：假设被擦除的线方向已定，返回值仍然与之同向
    /// </summary>
    public static class WipeCurve
    {
        /// <summary>
        /// 判断两个向量的夹角是否小于等于设定夹角
        /// </summary>
        public static double DirEps = 0.0001;
        /// <summary>
        /// Both tolerances are shared by the line and arc wipers through their DirEps and DistEps
        /// properties, so changing them here changes every wipe.
        /// </summary>
        public static double DistEps = 0.0010;
        public static List<Curve2d> Wipe(this Curve2d curveA, Curve2d curveB)
        {
            //反向情况
            List<Curve2d> result = new List<Curve2d> ();
            // A polyline being erased by a non-polyline is split piece by piece; a polyline eraser
            // is handled by WipePolyLine instead, which wipes with each of its pieces in turn.
            if (curveB is Polyline2d plb && !(curveA is Polyline2d)) {
				//因为curveB和擦除后的curve不能重用，所以需要先生成curveB.Clone()，保存curveB.CurveList。
				//需要修改 curveB.CurveList[最后n个]。
				//最后n个curve，只产生一个curve时，替换；产生2个curve时，一个替换，另一个用poly.CurveList.skip，得到另一个poly
				List<Curve2d> curves = new List<Curve2d> { plb };
				Polyline2d poly = curves.Last() as Polyline2d;
				do {
					for (int i = 0; i < poly.Curve2ds.Count; i++) {
						var srcCurve = poly.Curve2ds[i];
						if (srcCurve.Type != curveA.Type) {
							continue;
						}
						var curve1Rst = Wipe(curveA, srcCurve);
						// A single result equal by reference to the input piece means nothing was
						// erased, so the polyline is left untouched.
						if (curve1Rst.Count == 1 && curve1Rst[0] == srcCurve) {
							continue;
						}

						// The input polyline is cloned only on the first real hit, so callers'
						// objects are never modified and an untouched polyline is returned as the
						// same instance.
						if (poly == plb) {
							poly = plb.Clone() as Polyline2d;
							curves[curves.Count - 1] = poly;//修改原有的poly
						}
						Polyline2d newpoly = new Polyline2d();

						//先构建新的poly（pieces[i]被分隔之后的尾部）
						newpoly.Curve2ds.AddRange(poly.Curve2ds.Skip(i + 1));
						int tailCount = newpoly.Curve2ds.Count;

						//修改poly（pieces[i]被分隔之后的头部）
						poly.Curve2ds.RemoveRange(i, poly.Curve2ds.Count - i);

						//处理新增的curve
						if (curve1Rst.Count != 0) {
							// Two pieces mean the middle was erased: the first closes the head
							// polyline and the second opens the tail polyline.
							if (curve1Rst.Count == 2) { //0，1；1，2
								poly.Curve2ds.Add(curve1Rst[0]);
								newpoly.Curve2ds.Insert(0, curve1Rst[1]);
							}
							else {
								//判断是头受损还是尾受损
								if (curve1Rst[0].GetPoints(1)[0].Vec2EQ(srcCurve.GetPoints(1)[0], 0.0001)) {//头不变
									poly.Curve2ds.Add(curve1Rst[0]);
								} else {
									newpoly.Curve2ds.Insert(0, curve1Rst[0]);
								}
							}
						}

						//更新poly（前半段：加上尾巴、继续找；后半段：替换原来的）
						if (poly.Curve2ds.Count == 0) {
							// An empty head means the cut was at the front, so the tail simply
							// becomes this polyline and the scan continues from its first unchecked piece.
							poly.Curve2ds.AddRange(newpoly.Curve2ds);
							i = newpoly.Curve2ds.Count - tailCount - 1;
						}
						else if (newpoly.Curve2ds.Count == 0) {
							//没有后半段
							poly = null;
							break;
						}
						else {
							// The head is finished and the tail becomes a new polyline in the
							// result; the loop keeps scanning it from its first piece that was
							// not yet checked.
							poly = newpoly;		//继续为后段找碰撞
							i = newpoly.Curve2ds.Count - tailCount - 1;
							curves.Add(poly);
						}
					}
					// Clearing poly here ends the do-while after a single pass of the for loop.
					poly = null;
				} while (poly != null);

                result = curves;

			} else {
                switch (curveA.Type) {
                    case Curve2dType.Line2d:
                        result = WipeLine2d.Wipe(curveA as Line2d, curveB);
                        break;
                    case Curve2dType.Arc2d:
                        result = WipeArc2d.Wipe(curveA as Arc2d, curveB);
                        break;
                    case Curve2dType.Polyline2d:
                        result = WipePolyLine.Wipe(curveA as Polyline2d, curveB);
                        break;
                    default:
                        throw new NotSupportedException("Unsupported curve type for wipe operation.");
				}
			}
            return result;
        }


		public static List<Curve2d> Wipe(this Curve2d wipeCurve, IEnumerable<Curve2d> curves)
		{
			// Results are flattened in input order, so pieces of each curve stay together and keep
			// their direction.
			return curves.SelectMany(curve => Wipe(wipeCurve, curve)).ToList();
		}
	}




}
