/*
 * Offsets a polyline of line and arc segments by a fixed distance to one side, then splits the
 * result into separate polylines. The entry points choose the side in one of three ways: from the
 * polyline's winding (outward or inward), from a boolean, or from a clicked point. All of them end
 * in makeOffsetPolylineSet, which moves each cloned line parallel along its normal and grows or
 * shrinks each arc about its centre. UpdatePolylineWithpoints then trims or extends neighbouring
 * pieces so that consecutive ends meet. UpdateSourcePolylineWithpoints cuts offset lines where
 * they cross the original lines, regroups the connected pieces through GroupIntersectingLines and
 * CurveChained, and wraps each group as a polyline.
 */
using System;
using System.Collections.Generic;
using AlbeDor.MathLib.Hatch;
using System.Linq;

namespace AlbeDor.MathLib.Offset
{
    public class OffsetApi
    { 
        /// <summary>
        /// Static and overwritten by makeOffsetPolylineSet on every call with clones of the
        /// per-curve offset pieces, taken before neighbouring pieces are joined or cut, so all
        /// callers share the same list.
        /// </summary>
        public static List<Curve2d> debug_curves = new List<Curve2d>();
        public static List<Ray2d> debug_ray = new List<Ray2d>();
        
        /// <summary>
        /// 2维线段判断三角形目标点左右方向
        /// </summary>
        /// <param name="endp">线段终点</param>
        /// <param name="startp">线段起点</param>
        /// <param name="target">判断目标点 </param>
        /// <returns></returns>
        public static bool isAtLeft(Vector2 endp, Vector2 startp, Vector2 target)
        {
            // The sign of the cross product of the segment direction and the vector to the target
            // decides the side; for start (0,0), end (1,0) and target (0,1) it is 1, so the result
            // is true. Collinear targets give 0 and return false, the same as targets on the other
            // side.
            var vec = endp - startp;
            Vector2 vec2 = target - startp;
            if (vec.Cross(vec2) > 0)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Decides the winding from the signed shoelace sum over the start point of each curve, so
        /// an arc counts only through its start point and its bulge is ignored. For the square
        /// (0,0),(1,0),(1,1),(0,1) the sum is 2 and the half-area 1, giving false; the same points
        /// in reverse order give -1 and true. A curve that is neither a line nor an arc adds the
        /// first point of GetPoints(1), or nothing when that yields no points.
        /// </summary>
        public static bool leftIsOutside(Polyline2d polyline)
        {
            // 验证输入
            if (polyline == null || polyline.Curve2ds == null || polyline.Curve2ds.Count < 3)
                throw new ArgumentException("多段线必须至少包含3条曲线段");

            List<Vector2> points = new List<Vector2>();

            // 提取所有点，按曲线顺序
            foreach (var curve in polyline.Curve2ds)
            {
                if (curve is Line2d line)
                {
                    points.Add(line.Start);
                }
                else if (curve is Arc2d arc)
                {
                    points.Add(arc.Startp);
                }
                else
                {
                    // 对于未知类型的曲线，使用其参数点
                    var curvePoints = curve.GetPoints(1);
                    if (curvePoints != null && curvePoints.Length > 0)
                    {
                        points.Add(curvePoints[0]);
                    }
                }
            }

            // Reachable only when curves of other types contributed no point, because every line
            // and arc adds one.
            if (points.Count < 3)
                throw new ArgumentException("无法获取足够的点来计算方向");

            // 计算带方向的面积（鞋带公式）
            // 鞋带公式: Area = 1/2 * |Σ(x_i * y_{i+1} - x_{i+1} * y_i)|
            // 如果Area > 0，则为顺时针，如果 < 0，则为逆时针
            double area = 0;
            int n = points.Count;

            for (int i = 0; i < n; i++)
            {
                // j wraps to 0 on the last vertex, closing the ring whether or not the polyline is
                // marked closed.
                int j = (i + 1) % n;
                area += (points[i].X * points[j].Y - points[j].X * points[i].Y);
            }

            area *= 0.5;

            // 如果面积为负（逆时针）
            return area < 0;
        }

        /// <summary>
        /// 判断圆弧上一点是在左侧还是右侧？
        /// </summary>
        /// <param name="arc2d"></param>
        /// <param name="x"></param>
        public static bool IsPointOnLeftSide(Arc2d arc2d,Vector2 x)
        {
            // The arc midpoint tells which side of the start-to-end chord the arc bulges to. A
            // point strictly inside the circle is taken to lie on the side opposite the bulge, and
            // a point on or outside the circle on the bulge side; for an arc bulging left, a point
            // half a radius from the centre returns false and one at 1.5 radii returns true.
            var toge = arc2d.GetMidPoint(arc2d.IsClockwise);
            var atleft = isAtLeft(arc2d.Endp, arc2d.Startp, toge);
            if (x.DistanceTo(arc2d.Center) < arc2d.Radius)
            {
                if (atleft)
                {
                    return false;
                }
                return true;
            }
            else
            {
                if (atleft)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// 围绕多段线外部轮廓线生成补偿不相交的多段线
        /// </summary>
        /// <param name="polyline"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static Polyline2d makeOffsetPolylineOutward(Polyline2d polyline, double length)
        {
            // An open polyline with three or more curves still goes on, and a closed one with
            // fewer than three curves reaches leftIsOutside, which throws ArgumentException.
            if (!polyline.IsClosed && polyline.Curve2ds.Count < 3)
            {
                return null;
            }

            var leftoutside = leftIsOutside(polyline);
            return makeOffsetPolyline(polyline, leftoutside, length);
        }                                       

        /// <summary>
        /// 围绕多段线轮廓线内部生成补偿不相交的多段线
        /// </summary>
        /// <param name="polyline"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static Polyline2d makeOffsetPolylineInward(Polyline2d polyline, double length)
        {
            if (!polyline.IsClosed && polyline.Curve2ds.Count < 3)
            {
                return null;
            }
            // Inward is the side opposite the outward one, so the winding result is simply
            // negated.
            var leftoutside = !leftIsOutside(polyline);
            return makeOffsetPolyline(polyline, leftoutside, length);
        }


        /// <summary>
        /// 在多段线的左侧或右侧生成偏移多段线
        /// </summary>
        /// <param name="polyline"></param>
        /// <param name="offsetToleft"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static Polyline2d makeOffsetPolyline(Polyline2d polyline,bool offsetToleft, double length)
        {
            // A zero distance returns a clone, so the caller never receives the input instance
            // itself.
            if (length == 0)
            {
                return polyline.Clone() as Polyline2d;
            }
            // The side flag is turned into a pick point beside the first curve, which the
            // point-based overload decodes back into a side through FindNearestElementToPoint.
            var vec = new Vector2();
            var vec2 = new Vector2();
            var p1 = new Vector2();
            var p2 = new Vector2();

            var curve2d = polyline.Curve2ds[0];
            if (curve2d is Line2d line2d)
            {
                vec = line2d.End - line2d.Start;
                p1 = (line2d.End + line2d.Start) / 2;
                if (offsetToleft == true)
                {
                    // (-y, x) is the direction turned a quarter turn to the left, the same normal
                    // OffSetLcPolyLineExecute uses for a left offset, so p2 lies one unit to that
                    // side of the midpoint.
                    var vec1 = new Vector2(-vec.Y, vec.X).Normalize();
                    p2 = p1 + vec1 * 1;
                }
                else
                {
                    var vec1 = new Vector2(vec.Y, -vec.X).Normalize();
                    p2 = p1 + vec1 * 1;
                }
            }
            else if (curve2d is Arc2d arc2d)
            {
                vec = arc2d.Endp - arc2d.Startp;
                p1 = arc2d.GetMidPoint(arc2d.IsClockwise);

                var atleft = isAtLeft(arc2d.Endp, arc2d.Startp, p1);
                var dir = (p1 - arc2d.Center).Normalize();
                // The pick point sits on the centre-to-midpoint ray: at 1.5 radii it is outside
                // the circle, where IsPointOnLeftSide reports the bulge side, and at 0.5 radii it
                // is inside, where it reports the other side. Going outside exactly when the bulge
                // side equals offsetToleft makes the decoded side equal offsetToleft.
                var keeparc = atleft == offsetToleft;
                if (keeparc)
                {
                    p2 = dir * (arc2d.Radius * 1.5) + arc2d.Center;
                }
                else
                {
                    // Away from the bulge the radius shrinks by length, so a length above the
                    // radius makes OffSetLcPolyLineExecute drop this arc; the message only reports
                    // it.
                    if (length > arc2d.Radius)
                    {
                        Console.WriteLine("arc will be deleted");
                    }
                    p2 = dir * (arc2d.Radius * 0.5) + arc2d.Center;
                }

            }
            else
            {
                // Only a polyline that starts with a line or an arc gets past this point.
                throw new InvalidOperationException();
            }
            // Downstream only the length of this vector is used, so (length, 0) just carries the
            // distance, and a negative length gives the same magnitude as a positive one.
            var p3 = new Vector2(1, 0);
            p3 *= length;

            return makeOffsetPolyline(polyline, p2, p3);
        }

        /// <summary>
        /// 只在以单击点处作为两条线相交处才偏移。
        /// </summary>
        /// <param name="polyline"></param>
        /// <param name="offSetOptionPoint">单击点</param>
        /// <param name="offestVec">偏移向量，长度代表偏移的距离，x y 点代表相对方向</param>
        /// <returns></returns>
        public static List<Polyline2d> makeOffsetPolylineSet(Polyline2d polyline, Vector2 offSetOptionPoint, Vector2 offestVec)
        {
            // 寻找最近的首选元素
            var nearestElement = FindNearestElementToPoint(polyline, offSetOptionPoint);
            // These defaults stand when the polyline has no line or arc to be nearest: the angle
            // stays 0 and the offset goes to the right.
            var rotateAngle = 0.0;
            var isOffsetLeft = false;
            Vector2 dir1 = new Vector2();
            Vector2 dir2 = new Vector2();
            if (nearestElement is Line2d)
            {
                // 对于一条直线，单击点会导致直线以单击点垂位置开始发生偏移，由于偏移存在左侧或右侧的问题
                // 所以这里需要判断偏移的线左侧还是右侧

                var line = nearestElement as Line2d;

                var foot = Line2d.FindFoot(line.Start, line.End, offSetOptionPoint);
                var tempVec = new Line2d(offSetOptionPoint, foot);
                rotateAngle = line.AngleTo(tempVec.Start, tempVec.End);


                // For a line, the side is the sign of the cross product of the line direction and
                // the vector from its start to the click; a click exactly on the line or its
                // extension leaves isOffsetLeft false, so the offset goes right.
                dir1 = line.End - line.Start;
                dir2 = offSetOptionPoint - line.Start;

                double dirsymbol = dir1.Cross(dir2); //正数在左，小于0在右，等于0在线中
                if (dirsymbol > 0)
                {
                    isOffsetLeft = true;
                }
                else if (dirsymbol < 0)
                {
                    isOffsetLeft = false;
                }
            }
            else if (nearestElement is Arc2d)
            {
                var arc = nearestElement as Arc2d;
                rotateAngle = Vector2.Distance(offSetOptionPoint, arc.Center) < arc.Radius ? -90 : 90;
                var middleVec = arc.Endp - arc.Startp;
                dir2 = offSetOptionPoint - arc.Startp;
                // Because of IsPointOnLeftSide, a click inside the arc's circle and one outside it
                // pick opposite sides.
                isOffsetLeft = IsPointOnLeftSide(arc, offSetOptionPoint);
            }

            var newCurve2ds = new List<Curve2d>();
            foreach (var curve in polyline.Curve2ds)
            {

                // Every curve is offset to the same side by the same distance, each on its own
                // Clone(), and arcs whose new radius would be zero or less are left out of the
                // list.
                bool isRemovedCurve2d;
                (var offsetCurve2d, isRemovedCurve2d) = OffSetLcPolyLineExecute(curve.Clone(),
                    rotateAngle / 180.0 * Math.PI,
                    isOffsetLeft,
                    offestVec.Length(),
                    offestVec.Length());
                if (!isRemovedCurve2d)
                {
                    newCurve2ds.Add(offsetCurve2d);
                }
            }

            debug_curves.Clear();
            foreach (var curve in newCurve2ds)
            {
                debug_curves.Add(curve.Clone());
            }

            // Joins consecutive offset pieces in place by trimming or extending them to shared
            // points; the closed flag decides whether the last piece is also joined to the first.
            UpdatePolylineWithpoints(newCurve2ds, polyline.IsClosed);

            // Cuts the joined lines where they cross the original lines and splits the pieces into
            // separate polylines.
            return UpdateSourcePolylineWithpoints(newCurve2ds, polyline.Curve2ds, offestVec.Length());
        }

        /// <summary>
        /// 以单击点和偏移向量生成偏移多段线，返回第一条结果
        /// </summary>
        /// <param name="polyline"></param>
        /// <param name="offSetOptionPoint">单击点</param>
        /// <param name="offestVec">偏移向量</param>
        /// <returns></returns>
        public static Polyline2d makeOffsetPolyline(Polyline2d polyline, Vector2 offSetOptionPoint, Vector2 offestVec)
        {
            var polylines = makeOffsetPolylineSet(polyline, offSetOptionPoint, offestVec);
            // Only the first polyline of the split result is returned, and null when the split
            // produced none.
            if (polylines.Count == 0)
            {
                return null;
            }
            return polylines.ElementAt(0);
        }
        
        /// <summary>
        /// 获取离鼠标单击点最近的图元
        /// </summary>
        /// <param name="polyline"></param>
        /// <param name="clickPoint"></param>
        /// <returns></returns>
        private static Curve2d FindNearestElementToPoint(Polyline2d polyline, Vector2 clickPoint)
        {
            // Only lines and arcs are measured; other curves keep double.MaxValue and can never
            // win. The strict < keeps the earliest of equally near curves, and a polyline with no
            // line or arc yields null.
            Curve2d nearestElement = null;
            double minDistance = double.MaxValue;

            foreach (var curve in polyline.Curve2ds)
            {
                double distance = double.MaxValue;

                if (curve is Line2d line)
                {
                    distance = line.PointToCurveDistance(clickPoint);
                }
                else if (curve is Arc2d arc)
                {
                    distance = Arc2d.PointToArcDistance(arc, clickPoint);
                }

                if (distance < minDistance)
                {
                    minDistance = distance;
                    nearestElement = curve;
                }
            }

            return nearestElement;
        }


        /// <summary>
        /// 将直线或圆弧向左侧或右侧偏移，返回偏移后的图元及其是否应被移除
        /// </summary>
        /// <param name="curve2d"></param>
        /// <param name="dotResult"></param>
        /// <param name="isleft">是否向左侧偏移</param>
        /// <param name="offsetMLengthCount1"></param>
        /// <param name="offsetMLengthCount2"></param>
        /// <returns></returns>
        public static (Curve2d, bool) OffSetLcPolyLineExecute(Curve2d curve2d, double dotResult, bool isleft, double offsetMLengthCount1, double offsetMLengthCount2)
        {
            // Changes the passed curve in place and returns it. The flag is true only for an arc
            // whose new radius would be zero or less; that arc is returned unscaled for the caller
            // to drop.
            bool RemoveCurve2d = false;
            if (curve2d is Line2d line)
            {
                if (isleft)
                {
                    // A line moves parallel to itself: its midpoint is translated along the unit
                    // left normal (-y, x) by offsetMLengthCount1. For (0,0)-(2,0) with distance 1
                    // the normal is (0,1), the midpoint moves from (1,0) to (1,1), and the line
                    // becomes (0,1)-(2,1).
                    var vec = line.End - line.Start;
                    var orig = (line.End + line.Start) / 2;
                    var vec1 = new Vector2(-vec.Y, vec.X).Normalize();
                    var tovec = orig + vec1 * offsetMLengthCount1;

                    line.Move(line.Mid, tovec);
                }
                else
                {
                    // The right normal (y, -x) mirrors the left case.
                    var vec = line.End - line.Start;
                    var orig = (line.End + line.Start) / 2;
                    var vec1 = new Vector2(vec.Y, -vec.X).Normalize();
                    var tovec = orig + vec1 * offsetMLengthCount1;

                    line.Move(line.Mid, tovec);
                }
            }
            else if (curve2d is Arc2d arc2d)
            {

                // recompute arc mid based on current start/end
                arc2d.Midp = arc2d.GetMidPoint(arc2d.IsClockwise);
                var vec = arc2d.Endp - arc2d.Startp;
                var vec2 = arc2d.Midp - arc2d.Startp;
                bool toupper = false; //在弧起始点连线上方，逆时针判定下 cross >0 在左侧

                
                // A midpoint on the left of the chord means the arc bulges left, judged by the
                // same cross-product sign as isAtLeft.
                if (vec.Cross(vec2) > 0)
                {
                    toupper = true;
                }
                // Offsetting toward the bulge moves away from the centre and grows the radius,
                // while the other side shrinks it. With radius 5 and distance 2 the new radius is
                // 7 (scale 1.4) toward the bulge and 3 away from it; a distance of 5 or more away
                // from it gives zero or less and marks the arc for removal.
                var xArc = toupper == isleft;

                //点在右侧，偏移量-》在左侧，反正
                var offsetc = xArc ? offsetMLengthCount1 : offsetMLengthCount2;
                var newR = arc2d.Radius + (xArc ? offsetc : -offsetc);

                if (newR <= 0)
                {
                    RemoveCurve2d = true;
                }
                else
                {
                    var scale = newR / arc2d.Radius;
                    // A uniform scale about the arc's own centre keeps the centre and the angular
                    // span and changes only the radius.
                    arc2d.Scale(arc2d.Center, scale);
                }


            }

            return (curve2d, RemoveCurve2d);
        }

        /// <summary>
        /// 接收直线或圆弧列表参数，后续相应移动修改
        /// </summary>
        /// <param name="newCurve2ds">CShapPolyLine内存放的所有图元（线段，圆弧）集合</param>
        /// <param name="isClosed">是否是闭合线段</param>
        public static void UpdatePolylineWithpoints(List<Curve2d> newCurve2ds, bool isClosed)
        {
            // Joins each consecutive pair in place by moving the end of the first curve and the
            // start of the second to one shared point. An open list visits count - 1 pairs, and a
            // closed one also pairs the last curve with the first. Lines rebuilt as unit stubs are
            // flagged and removed only after every pair has been visited.
            int count = newCurve2ds.Count;
            int end = isClosed ? count : count - 1;

            List<bool> removeCurve = new List<bool>();
            for (int m = 0; m < newCurve2ds.Count; m++)
            {
                removeCurve.Add(false);
            }
            for (int i = 0; i < end; i++)//判断折线中直线线段和直线线段相交
            {
                Curve2d firtstCurve2d = newCurve2ds[i];
                Curve2d secondCurve2d = newCurve2ds[(i + 1) % count];
                if (firtstCurve2d is Line2d && secondCurve2d is Line2d) //两条线相邻，处理相交
                {
                    var firstLine = newCurve2ds[i] as Line2d;
                    var secondLine = i == count - 1 ? newCurve2ds[0] as Line2d : newCurve2ds[i + 1] as Line2d;

                    if (firstLine != null && secondLine != null)
                    {
                        // When the segments already cross, both are cut back to the crossing.
                        if (Intersect2d.IsLineWithLine(firstLine, secondLine))
                        {
                            Vector2 mvec = Intersect2d.LineWithLine(firstLine, secondLine);
                            firstLine.End = mvec;
                            secondLine.Start = mvec;
                            removeCurve[i] = false;
                        }
                        else
                        {
                            var curline = firstLine;
                            var nextline = secondLine;

                            // 射线相交
                            Ray2d ray1 = new Ray2d(curline.Start, curline.End - curline.Start);
                            Ray2d ray2 = new Ray2d(nextline.End, nextline.Start - nextline.End);
                            var rayPoint = Intersect2d.RayWithRay_debug(ray1, ray2);
                            if (rayPoint != null)
                            {
                                curline.End = rayPoint;
                                nextline.Start = rayPoint;
                                removeCurve[i] = false;
                            }
                            else
                            {
                                //射线无交点时，使用延长线相交
                                var extedLine2d = Intersect2d.LineWithLineInfinite(curline, nextline);
                                // A line that does not contain the infinite-line intersection is
                                // replaced by a unit-length segment starting there in its own
                                // direction and flagged for removal; a line that contains it only
                                // has its end or start moved.
                                if (extedLine2d != default)
                                {
                                    // 0~n 的序列，看哪条线急需被移动
                                    if (curline.IsPointOn(extedLine2d))
                                    {
                                        // 如果是在第一条边上，直接移动
                                        curline.End = extedLine2d;
                                    }

                                    else
                                    {
                                        removeCurve[i] = true;

                                        var vec1 = (curline.End - curline.Start).Normalize();

                                        curline.Start = extedLine2d;
                                        curline.End = extedLine2d + vec1;
                                    }
                                    if (nextline.IsPointOn(extedLine2d))
                                    {
                                        nextline.Start = extedLine2d;
                                    }
                                    else
                                    {
                                        removeCurve[(i + 1) % count] = true;

                                        var vec2 = (nextline.End - nextline.Start).Normalize();

                                        nextline.Start = extedLine2d;
                                        nextline.End = extedLine2d + vec2;
                                    }
                                }
                            }
                        }

                    }
                }
                else if (firtstCurve2d is Line2d && secondCurve2d is Arc2d)
                {
                    var firstLine = firtstCurve2d as Line2d;
                    var secondArc2d = secondCurve2d as Arc2d;
                    // For a line followed by an arc that it does not meet, the infinite line is
                    // intersected with the arc's full circle.
                    var vec1 = Intersect2d.LineWithArc(firstLine, secondArc2d);
                    if (vec1 == null || vec1.Count == 0)
                    {
                        XLine2d xline = new XLine2d(firstLine.Start.Clone(), firstLine.End - firstLine.Start);
                        Circle2d cir2d = new Circle2d(secondArc2d.Center, secondArc2d.Radius);
                        var vec1List1 = Intersect2d.CircleWithXLine(cir2d, xline);
                        if (vec1List1 != null && vec1List1.Count > 1)
                        {
                            var distance1 = firstLine.End.DistanceTo(vec1List1[0]);
                            var distance2 = firstLine.End.DistanceTo(vec1List1[1]);

                            // Of two circle hits, the one nearer the line's end is used: the line
                            // ends there, and the arc is rebuilt through that point, its current
                            // midpoint and its old end.
                            var dediePoint = distance1 < distance2 ? vec1List1[0] : vec1List1[1];
                            firstLine.End = dediePoint.Clone();
                            secondArc2d.Copy(Arc2d.CreateARC(dediePoint.Clone(), secondArc2d.GetMidPoint(secondArc2d.IsClockwise), secondArc2d.Endp.Clone()));
                        }
                        else if (vec1List1 != null && vec1List1.Count == 1 ||
                            Math.Abs(firstLine.DistanceTo(secondArc2d.Center) - secondArc2d.Radius) < 1e-6)
                        {
                            // With a single circle hit, or a line within 1e-6 of tangent, the join
                            // is the foot of the perpendicular from the centre onto the line.
                            var foot = Line2d.PointProjection(cir2d.Center, firstLine.Start, firstLine.End);

                            firstLine.End = foot.Clone();
                            secondArc2d.Copy(Arc2d.CreateARC(foot.Clone(), secondArc2d.GetMidPoint(secondArc2d.IsClockwise), secondArc2d.Endp.Clone()));
                        }
                    }
                    else if (vec1.Count == 1)
                    {
                        // A single segment-arc hit is used directly; with two hits the pair is
                        // left as it is.
                        firstLine.End = vec1[0].Clone();
                        secondArc2d.Copy(Arc2d.CreateARC(vec1[0].Clone(), secondArc2d.GetMidPoint(secondArc2d.IsClockwise), secondArc2d.Endp.Clone()));
                    }
                }
                else if (firtstCurve2d is Arc2d && secondCurve2d is Line2d)
                {
                    var firstArc2d = firtstCurve2d as Arc2d;
                    var secondLine = secondCurve2d as Line2d;
                    // For an arc followed by a line, the case above is mirrored: the circle hit
                    // nearer the line's start is chosen, and the arc's end moves instead of its
                    // start.
                    var vec1 = Intersect2d.LineWithArc(secondLine, firstArc2d);
                    if (vec1 == null || vec1.Count == 0)
                    {
                        XLine2d xline = new XLine2d(secondLine.Start.Clone(), secondLine.End - secondLine.Start);
                        Circle2d cir2d = new Circle2d(firstArc2d.Center, firstArc2d.Radius);
                        var vec1List1 = Intersect2d.CircleWithXLine(cir2d, xline);
                        if (vec1List1 != null && vec1List1.Count > 1)
                        {
                            var distance1 = secondLine.Start.DistanceTo(vec1List1[0]);
                            var distance2 = secondLine.Start.DistanceTo(vec1List1[1]);

                            var dediePoint = distance1 < distance2 ? vec1List1[0] : vec1List1[1];
                            firstArc2d.Copy(Arc2d.CreateARC(firstArc2d.Startp.Clone(), firstArc2d.GetMidPoint(firstArc2d.IsClockwise), dediePoint.Clone()));
                            secondLine.Start = dediePoint.Clone();
                        }
                        else if (vec1List1 != null && vec1List1.Count == 1 ||
                            Math.Abs(secondLine.DistanceTo(firstArc2d.Center) - firstArc2d.Radius) < 1e-6)
                        {
                            var foot = Line2d.PointProjection(cir2d.Center, secondLine.Start, secondLine.End);
                            firstArc2d.Copy(Arc2d.CreateARC(firstArc2d.Startp.Clone(), firstArc2d.GetMidPoint(firstArc2d.IsClockwise), foot.Clone()));
                            secondLine.Start = foot.Clone();
                        }
                    }
                    else if (vec1.Count == 1)
                    {
                        firstArc2d.Copy(Arc2d.CreateARC(firstArc2d.Startp.Clone(), firstArc2d.GetMidPoint(firstArc2d.IsClockwise), vec1[0].Clone()));
                        secondLine.Start = vec1[0].Clone();
                    }
                }
                else if (firtstCurve2d is Arc2d && secondCurve2d is Arc2d)
                {
                    var firstArc2d = firtstCurve2d as Arc2d;
                    var secondArc2d = secondCurve2d as Arc2d;
                    // When two arcs do not meet, their full circles are intersected and the hit
                    // nearer the second arc's start becomes the join. A single circle hit, like
                    // two hits between the arcs themselves, leaves the pair unchanged.
                    var vec1 = Intersect2d.ArcWithArc(secondArc2d, firstArc2d);
                    if (vec1 == null || vec1.Count == 0)
                    {
                        var c1 = firstArc2d.ToCircle();
                        var c2 = secondArc2d.ToCircle();
                        var cirCirVec = Intersect2d.CircleWithCircle(c1, c2);
                        if (cirCirVec != null && cirCirVec.Count > 1)
                        {
                            var distance1 = secondArc2d.Startp.DistanceTo(cirCirVec[0]);
                            var distance2 = secondArc2d.Startp.DistanceTo(cirCirVec[1]);

                            var dediePoint = distance1 < distance2 ? cirCirVec[0] : cirCirVec[1];

                            firstArc2d.Copy(Arc2d.CreateARC(firstArc2d.Startp.Clone(), firstArc2d.GetMidPoint(firstArc2d.IsClockwise), dediePoint.Clone()));
                            secondArc2d.Copy(Arc2d.CreateARC(dediePoint.Clone(), secondArc2d.GetMidPoint(secondArc2d.IsClockwise), secondArc2d.Endp.Clone()));
                        }
                    }
                    else if (vec1.Count == 1)
                    {
                        firstArc2d.Copy(Arc2d.CreateARC(firstArc2d.Startp.Clone(), firstArc2d.GetMidPoint(firstArc2d.IsClockwise), vec1[0].Clone()));
                        secondArc2d.Copy(Arc2d.CreateARC(vec1[0].Clone(), secondArc2d.GetMidPoint(secondArc2d.IsClockwise), secondArc2d.Endp.Clone()));
                    }
                }
                else
                {
                    // Any pair other than a combination of lines and arcs throws
                    // InvalidOperationException.
                    throw new InvalidOperationException();
                }
            }
            // Removing from the back keeps the indices of the flags not yet visited valid.
            for (int p = removeCurve.Count - 1; p >= 0; p--)
            {
                if (removeCurve[p])
                {
                    newCurve2ds.RemoveAt(p);
                }
            }
           
        }

        /// <summary>
        /// 智能分组相交直线为UI提供数据
        /// </summary>
        /// <param name="newCurve2ds"></param>
        /// <returns></returns>
        private static List<List<Curve2d>> GroupIntersectingLines(List<Curve2d> newCurve2ds)
        {
            // Builds groups greedily: each curve not yet grouped starts a group, and the later
            // curves are scanned once in index order. A candidate joins when it is chained to the
            // group's current tail or crosses it; a line and an arc also join when the candidate's
            // start equals the tail's end by ==. The candidate then becomes the new tail. Because
            // the scan never goes back, a curve skipped before the tail changed is not tried
            // against the new tail.
            var intersectingGroups = new List<List<Curve2d>>();
            var processedIndices = new HashSet<int>();

            for (int i = 0; i < newCurve2ds.Count; i++)
            {
                if (processedIndices.Contains(i)) continue;

                var currentCurve = newCurve2ds[i];
                var group = new List<Curve2d> { currentCurve };
                intersectingGroups.Add(group);
                processedIndices.Add(i);

                for (int j = i + 1; j < newCurve2ds.Count; j++)
                {
                    Curve2d lastCurve = currentCurve;
                    if (lastCurve is Line2d line2d)
                    {
                        if (processedIndices.Contains(j)) continue;
                        var candidateCurve = newCurve2ds[j];
                        if (candidateCurve is Line2d candidateLine)
                        {
                            if (CurveChained(lastCurve, candidateCurve) || Intersect2d.IsLineWithLine(lastCurve as Line2d, candidateCurve as Line2d))
                            {
                                group.Add(candidateCurve);
                                processedIndices.Add(j);
                                // The tail is a clone used only for later comparisons; the group
                                // itself holds the original curve.
                                currentCurve = candidateCurve.Clone() as Line2d;
                            }
                        }
                        else if (candidateCurve is Arc2d arc2d)
                        {
                            var vecs = Intersect2d.LineWithArc(lastCurve as Line2d, candidateCurve as Arc2d);

                            var touxian = (lastCurve as Line2d).End == (candidateCurve as Arc2d).Startp;
                            if (CurveChained(lastCurve, candidateCurve) || (vecs != null && vecs.Count > 0) || touxian)
                            {
                                group.Add(candidateCurve);
                                processedIndices.Add(j);
                                currentCurve = candidateCurve.Clone() as Arc2d;
                            }
                        }
                    }
                    else if (lastCurve is Arc2d lastArc2d)
                    {
                        if (processedIndices.Contains(j)) continue;

                        var candidateCurve = newCurve2ds[j];
                        if (candidateCurve is Line2d candidateLine)
                        {
                            var vecs = Intersect2d.LineWithArc(candidateLine, lastArc2d);

                            var touxian = (lastCurve as Arc2d).Endp == (candidateCurve as Line2d).Start;
                            if (CurveChained(lastCurve, candidateCurve) || (vecs != null && vecs.Count > 0) || touxian)
                            {
                                group.Add(candidateCurve);
                                processedIndices.Add(j);
                                currentCurve = candidateCurve.Clone() as Line2d;
                            }
                        }
                        else if (candidateCurve is Arc2d candidateArc2d)
                        {
                            var vecs = Intersect2d.ArcWithArc(candidateArc2d, lastArc2d);

                            // Two arcs join only by chaining or by crossing; there is no
                            // exact-endpoint test here.
                            if (CurveChained(lastCurve, candidateCurve) || (vecs != null && vecs.Count > 0))
                            {
                                group.Add(candidateCurve);
                                processedIndices.Add(j);
                                currentCurve = candidateCurve.Clone() as Arc2d;
                            }
                        }
                    }
                }

            }

            return intersectingGroups;

        }
        //该算法的工作原理：
        //1. 遍历新曲线列表，找到每条未处理的直线，CShapPolyLine内存放的所有图元（线段，圆弧）集合
        //2.检测所有后续直线与它的相交性
        //3.将所有相连的直线组织到一个组中
        //4.返回分组后的直线组，每组内的直线彼此相交且按图形顺序排列
        //5.此方法遍历直线列表，如果直线与后续未处理的直线有相交点，就将它们放入同一组。此过程允许一个直线存在于一个组中，即使它与后续多条直线相交。



        private static bool CurveChained(Curve2d first, Curve2d second)
        {
            // Two curves are chained when the first ends where the second begins, within 0.001.
            // For a line paired with an arc, the relevant end only has to lie anywhere on the arc
            // within 0.001. Any other pairing gives false.
            if (first == null || second == null)
            {
                return false;
            }
            if (first is Line2d firstLine && second is Line2d secondLine)
            {
                return Vector2.Distance(firstLine.End, secondLine.Start) < 0.001;
            }

            //// Check arc with arc
            if (first is Arc2d firstArc && second is Arc2d secondArc)
            {
                // The endpoints compared are those of arcs rebuilt from start angle, end angle,
                // centre, radius and direction, not the stored Startp and Endp.
                var firstArc1 = new Arc2d(firstArc.StartAngle, firstArc.EndAngle, firstArc.Center, firstArc.Radius, firstArc.IsClockwise);
                var secondArc1 = new Arc2d(secondArc.StartAngle, secondArc.EndAngle, secondArc.Center, secondArc.Radius, secondArc.IsClockwise);

                return Vector2.Distance(firstArc1.Endp, secondArc1.Startp) < 0.001;
            }

            //// Check line with arc
            if (first is Line2d firstLine2 && second is Arc2d secondArc2)
            {
                return secondArc2.IsPointOn(firstLine2.End, 0.001);
            }
            if (first is Arc2d firstArc2 && second is Line2d secondLine2)
            {
                return firstArc2.IsPointOn(secondLine2.Start, 0.001);
            }

            return false;
        }

        //更新原来的偏移图元不相交的多边形
        public static List<Polyline2d> UpdateSourcePolylineWithpoints(List<Curve2d> newCurve2ds, List<Curve2d> oldCurve2ds, double offsetMLengthCount1)
        {
            // Cuts every offset line where it crosses an original line, leaving a gap of
            // offsetMLengthCount1 on each side of the crossing, then groups the pieces and wraps
            // each group as a polyline. Multi-curve polylines come first, in group order, followed
            // by one open single-curve polyline for each curve that joined no group.
            List<Polyline2d> arrPolyline2Curve = new List<Polyline2d>();
            List<Curve2d> residualCurve2d = new List<Curve2d>();

            foreach (var c1 in newCurve2ds)
            {
                bool foundCurve = false;
                // pieces holds the current fragments of this line, and each original line splits
                // at most one of them, the first that crosses it.
                var pieces = new List<Line2d>();
                if (c1 is Line2d c1Line)
                {
                    pieces.Add(c1Line);
                }
                foreach (var c2 in oldCurve2ds)
                {
                    if (c1 is Line2d && c2 is Line2d secondLine)
                    {
                        var firstLine = pieces.FirstOrDefault(piece => Intersect2d.IsLineWithLine(piece, secondLine));
                        if (firstLine != null)
                        {
                            Vector2 vec = Intersect2d.LineWithLine(firstLine, secondLine, 1e-8);

                            // For a line (0,0)-(10,0) crossed at (4,0) with a gap of 1, the pieces
                            // are (0,0)-(3,0) and (5,0)-(10,0).
                            var firstLine1 = new Line2d(firstLine.Start, vec + (firstLine.Start - vec).Normalize() * offsetMLengthCount1);

                            var secondLine1 = new Line2d(vec + (firstLine.End - vec).Normalize() * offsetMLengthCount1, firstLine.End);


                            residualCurve2d.Add(firstLine1);
                            residualCurve2d.Add(secondLine1);
                            // A piece from an earlier crossing is replaced by its own two pieces,
                            // so each part of the line appears once.
                            residualCurve2d.Remove(firstLine);
                            pieces.Remove(firstLine);
                            pieces.Add(firstLine1);
                            pieces.Add(secondLine1);
                            foundCurve = true;
                        }
                    }
                    else if (c1 is Line2d && c2 is Arc2d || c1 is Arc2d && c2 is Line2d)
                    {
                        // A line paired with an arc makes no cut; this branch only checks the
                        // casts.
                        Line2d line = null;
                        Arc2d arc2d = null;
                        if (c1 is Line2d)
                        {
                            line = c1 as Line2d;
                            arc2d = c2 as Arc2d;
                        }
                        else
                        {
                            line = c2 as Line2d;
                            arc2d = c1 as Arc2d;
                        }
                        if (line == null || arc2d == null)
                        {
                            throw new InvalidCastException("转换失败");
                        }

                    }
                }
                // Arcs, and lines that no original line crosses, go into the residual list whole.
                if (!foundCurve)
                {
                    residualCurve2d.Add(c1);
                }
            }



            List<List<Curve2d>> groups = GroupIntersectingLines(residualCurve2d);


            List<Curve2d> noGroupNewPolyline = new List<Curve2d>();
            bool isClosed = false;
            foreach (var group in groups)
            {
                // Single-curve groups are collected here and emitted after all multi-curve groups.
                if (group.Count == 1)
                {
                    noGroupNewPolyline.Add(group[0]);
                }
                else
                {
                    // A two-curve group is always joined as an open pair.
                    if (group.Count == 2)
                    {
                        isClosed = false;
                        UpdatePolylineWithpoints(group, isClosed);
                    }
                    else if (group.Count >= 3)
                    {
                        // Three or more curves count as closed only when the first start equals
                        // the last end by ==, and in that case the last curve is also joined back
                        // to the first.
                        var firstCurve = group.First();
                        var lastCurve = group.Last();
                        if (firstCurve is Line2d firstCurveLine)
                        {
                            if (lastCurve is Line2d lastCurveLine)
                            {
                                isClosed = firstCurveLine.Start == lastCurveLine.End;
                            }
                            else if (lastCurve is Arc2d lastCurveArc)
                            {
                                isClosed = firstCurveLine.Start == lastCurveArc.Endp;
                            }
                        }
                        else if (firstCurve is Arc2d firstCurveArc)
                        {
                            if (lastCurve is Line2d lastCurveLine)
                            {
                                isClosed = firstCurveArc.Startp == lastCurveLine.End;
                            }
                            else if (lastCurve is Arc2d lastCurveArc)
                            {
                                isClosed = firstCurveArc.Startp == lastCurveArc.Endp;
                            }
                        }
                        UpdatePolylineWithpoints(group, isClosed);
                    }

                    var newpolyline = new Polyline2d();
                    foreach (var g in group)
                    {
                        newpolyline.Curve2ds.Add(g);
                    }
                    newpolyline.IsClosed = isClosed;
                    arrPolyline2Curve.Add(newpolyline);
                }
                
            }
            // Each single-curve group becomes its own open polyline.
            if (noGroupNewPolyline.Count > 0)
            {
                foreach (var g in noGroupNewPolyline)
                {
                    var noGroupPolyline = new Polyline2d();
                    noGroupPolyline.Curve2ds.Add(g);
                    noGroupPolyline.IsClosed = false;
                    arrPolyline2Curve.Add(noGroupPolyline);
                }
            }
           
            return arrPolyline2Curve;
        }

    }
}
