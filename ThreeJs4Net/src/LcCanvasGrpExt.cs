/*
 * Draws 2D curves and polygons on a canvas by turning them into point sequences and handing them
 * to the canvas's render cache as lines, point sets or filled shapes. Curve drawing dispatches on
 * curve type: infinite lines and rays are stretched to far endpoints, polylines with widths become
 * widened outline shapes, and curves whose paint carries a line type are cut into dash pieces by
 * threading one shared context through a first-dash, middle-cycle and last-cycle step. An optional
 * offset or 3x3 matrix is passed down as a per-point callback, and the matrix's largest axis scale
 * raises the sampling density. The clipping entry points transform curves first, clip them against
 * each region in turn, then draw every surviving piece.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

namespace ThreeJs4Net
{
    internal static class LcCanvasGrpExt
    {
        #region 绘制
        /// <summary>
        /// Stroke mode draws the outer ring and each hole as separate closed outlines; fill mode
        /// adds one shape with holes to the cache. Both branches enumerate holePoints, so it has to
        /// be non-null, though it may be empty.
        /// </summary>
        internal static void RenderPolygonWithHoles(this LcCanvasGlobal canvas, LcPaint paint, Vector2[] points, Vector2[][] holePoints, Action<Vector2> pointTransform = null)
        {

            var cache = canvas.RenderCache;
            if (paint.IsStroke)
            {
                RenderPointsLine(canvas, paint, points, true, pointTransform);
                foreach (var item in holePoints)
                {
                    RenderPointsLine(canvas, paint, item, true, pointTransform);
                }
            }
            else
            {
                cache.AddShape(points.ToListEx(), holePoints.Select(h => h.ToListEx()).ToListEx(), pointTransform);
            }
        }
        internal static void RenderCurve(this LcCanvasGlobal canvas, LcPaint paint, Curve2d curve, Vector2 offset)
        {
            // A null offset gives no transform; otherwise the callback shifts each vector it
            // receives in place rather than returning a new one.
            RenderCurve(canvas, paint, curve, offset == null ? null : v =>
            {
                v.Add(offset);
            });
        }
        /// <summary>
        /// A scale of 0 means "derive it from the matrix": a matrix scaling x by 2 and y by -3
        /// gives 3, so the curve is sampled as finely as if it were three times larger on screen.
        /// </summary>
        internal static void RenderCurve(this LcCanvasGlobal canvas, LcPaint paint, Curve2d curve, Matrix3 m3, double scale = 0)
        {
            canvas.RenderCache.SetPaint(paint);
            scale = scale == 0 ? GetMaxScale(m3) : scale;
            RenderCurve(canvas, paint, curve, m3 == null ? null : v =>
            {
                v.ApplyMatrix3(m3);
            }, scale);
        }

        internal static void RenderCurve(this LcCanvasGlobal canvas, LcPaint paint, Curve2d curve, Action<Vector2> pointTransform = null, double scale = 1)
        {
            // Line types apply only to finite curves; construction lines, rays and points are
            // always drawn solid.
            if (paint.LineType != null && !(curve is XLine2d || curve is Ray2d || curve is Point2d))
            {
                RenderCurveWithLineType(canvas, paint, curve, pointTransform, scale);
            }
            else
            {
                var cache = canvas.RenderCache.SetPaint(paint);
                if (curve is XLine2d xl)
                {
                    // A construction line is drawn as a very long segment reaching 1e8 units each
                    // way, keeping the origin as the middle vertex.
                    double far = 1e8;
                    var p1 = xl.Origin.Clone().AddScaledVector(xl.Direction, -far);
                    var p2 = xl.Origin.Clone().AddScaledVector(xl.Direction, far);

                    cache.AddLine(new Vector2[] { p1, xl.Origin, p2 }, pointTransform);
                }
                else if (curve is Ray2d ray)
                {                 
                    // A ray extends in one direction only, from its origin to a point 1e9 units
                    // away.
                    double far = 1e9;
                    var p2 = ray.Origin.Clone().AddScaledVector(ray.Direction, far);
                    cache.AddLine(new Vector2[] { ray.Origin, p2 }, pointTransform);
                }
                else if (curve is Point2d p)
                {
                    cache.AddPoints(new Vector2[] { p.XY }, pointTransform);
                }
                else
                {
                    // A polyline with per-segment widths bypasses the plain outline path and is
                    // drawn as filled ribbons.
                    if (curve is Polyline2d pl && pl.LineWidths is { Count: > 0 })
                    {
                        canvas.RenderPolylineWithLW(paint, pl, pointTransform, scale);
                        return;
                    }

                    // Sampling density follows the world-to-screen scale multiplied by the matrix
                    // scale, so zoomed-in arcs get more points.
                    var points = GetCurvePoints(curve, canvas.WcsToScrScale * scale);
                    bool isClosed = curve.IsClosed || curve is Polygon2d || curve is Rect2d || curve is Circle2d;
                    // The closing flag passed on is true only for closed curves in stroke mode; in
                    // fill mode the points go to the shape path without an added closing point.
                    bool isFill = isClosed && paint.IsStroke;
                    canvas.RenderPointsLine(paint, points, isFill, pointTransform);
                }
            }
        }
        /// <summary>
        /// Returns the points that approximate a curve. Lines give their two endpoints and polygons
        /// their own point array; other curves are sampled with the given scale.
        /// </summary>
        internal static Vector2[] GetCurvePoints(Curve2d curve, double scale)
        {
            if (curve is Line2d line2d)
            {
                return [line2d.Start, line2d.End];
            }
            else if (curve is Polygon2d polygon2d)
            {
                return polygon2d.Points;
            }
            else if (curve is Polyline2d polyline2d)
            {
                // An empty polyline yields an empty array.
                if (polyline2d.Curve2ds.Count < 1) return [];
                var pts = GetCurvePoints(polyline2d.Curve2ds[0], scale);
                if (polyline2d.Curve2ds.Count > 1)
                {
                    var list = new ListEx<Vector2>();
                    list.AddRange(pts);
                    for (int i = 1; i < polyline2d.Curve2ds.Count; i++)
                    {
                        pts = GetCurvePoints(polyline2d.Curve2ds[i], scale);
                        // Starting at 1 skips each later segment's first point, which repeats the
                        // previous segment's end; segments (0,0)-(1,0) and (1,0)-(1,1) give three
                        // points, not four.
                        for (int j = 1; j < pts.Length; j++)
                        {
                            list.Add(pts[j]);
                        }
                    }
                    return list.ToArray();
                }
                return pts;
            }
            else if (curve is Arc2d || curve is Circle2d)
            {
                return curve.GetPoints(-1, scale);
            }
            return curve.GetPoints(-1, scale);
        }

        /// <summary>
        /// State shared by the dash helpers, which take it by ref. pointsLenArr is a queue of
        /// (start, end, length) segments that Split eats from the front; commands are the pattern
        /// entries, where negative values are gaps, zero values are dots and positive values are
        /// dashes; count is the number of pattern cycles; offset is the length of the first and
        /// last dash; scale converts pattern lengths into distances along the sampled points.
        /// </summary>
        private struct LineTypeContext
        {
            public ListEx<Vector2> pointList;
            public ListEx<Vector2[]> lineList;
            public CanvasCache cache;
            public Action<Vector2> pointTransform;
            public double firstLen;
            public Vector2[] points2;
            public double offset;
            public ListEx<(Vector2, Vector2, double)> pointsLenArr;
            public double scale;
            public double[] commands;
            public double count;
        }

        /// <summary>
        /// Split returns a single point for a zero-length step, and that is kept as a dot. Longer
        /// pieces are kept as polylines.
        /// </summary>
        static void AddDash(Vector2[] ps, ref LineTypeContext ctx)
        {

            if (ps.Length == 1)
            {
                ctx.pointList.Push([ps[0]]);
            }
            else
            {
                ctx.lineList.Push([ps]);
            }
        }

        /// <summary>
        /// Each dash polyline goes to the cache as its own line, while all dots are batched into
        /// one AddPoints call below.
        /// </summary>
        static void RenderDashLines(ref LineTypeContext ctx)
        {
            for (int i = 0; i < ctx.lineList.Length; i++)
            {
                ctx.cache.AddLine(ctx.lineList[i], ctx.pointTransform);
            }
        }

        static void RenderDashPoints(ref LineTypeContext ctx)
        {
            if (ctx.pointList.Length > 0)
            {
                ctx.cache.AddPoints(ctx.pointList.ToArray(), ctx.pointTransform);
            }
        }

        /// <summary>
        /// Ends the pattern in one of three ways. If the pattern starts with a dot, a dot is placed
        /// at the curve's last point. If offset is positive, a final dash of length offset mirrors
        /// the first dash. Otherwise, which happens on closed curves, one more full cycle runs
        /// until the segments run out.
        /// </summary>
        static void AddLastCycle(ref LineTypeContext ctx)
        {
            if (ctx.firstLen == 0)
            {
                AddDash([ctx.points2.Last()], ref ctx);
                return;
            }
            if (ctx.offset > 0)
            {
                AddDash(Split(ctx.pointsLenArr, ctx.offset * ctx.scale), ref ctx);
                return;
            }
            for (int i = 0; i < ctx.commands.Length; i++)
            {
                var len = ctx.commands[i] * ctx.scale;
                var ps = Split(ctx.pointsLenArr, Math.Abs(len));
                if (len >= 0)
                {
                    AddDash(ps, ref ctx);
                }
                // Stopping on an empty queue matters because Split reads the first remaining
                // segment before anything else.
                if (ctx.pointsLenArr.Length == 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Runs count - 1 full cycles. The very first command of the first cycle is skipped because
        /// AddFirstDash has already used it. Example: curve length 10, pattern [2, -1, 0, -1] of
        /// length 4 gives count 3 and offset 2, so 2 (first dash) + 2 + 4 (middle cycles) + 2 (last
        /// dash) covers all 10.
        /// </summary>
        static void AddMiddleCycles(ref LineTypeContext ctx)
        {
            for (int i = 0; i < ctx.count - 1; i++)
            {
                for (int j = 0; j < ctx.commands.Length; j++)
                {
                    if (i == 0 && j == 0)
                    {
                        continue;
                    }
                    var len = ctx.commands[j] * ctx.scale;
                    var ps = Split(ctx.pointsLenArr, Math.Abs(len));
                    if (len >= 0)
                    {
                        AddDash(ps, ref ctx);
                    }
                }
            }
        }

        static void AddFirstDash(ref LineTypeContext ctx)
        {
            // Split runs even when the pattern starts with a dot, so the walk still moves forward
            // by offset. In that case the piece is discarded and a dot goes at the curve's last
            // point instead.
            var ps = Split(ctx.pointsLenArr, ctx.offset * ctx.scale);
            if (ctx.firstLen == 0)
            {
                AddDash([ctx.points2.Last()], ref ctx);
                return;
            }
            AddDash(ps, ref ctx);
        }

        /// <summary>
        /// Breaks a curve into dashes, dots and gaps following the paint's line type, and queues
        /// them on the render cache.
        /// </summary>
        private static CanvasCache RenderCurveWithLineType(this LcCanvasGlobal canvas, LcPaint paint, Curve2d curve, Action<Vector2> pointTransform, double matScale)
        {
            var ctx = new LineTypeContext()
            {
                pointTransform = pointTransform,
                cache = canvas.RenderCache.SetPaint(paint),
            };
            var lt = paint.LineType;

            ctx.commands = lt.DrawCommands;
            //长度
            double lineTypeLen = lt.Length;
            //首个实线长度
            ctx.firstLen = Math.Abs(ctx.commands[0]);
            //线段长度
            double curveLen = curve.Length;

            //原始线段
            ctx.lineList = new ListEx<Vector2[]>();
            ctx.pointList = new ListEx<Vector2>();//点
            // If the pattern is longer than the whole curve, the curve is drawn solid.
            if (lineTypeLen > curveLen)
            {
                AddDash(curve.GetPoints(-1, canvas.WcsToScrScale * matScale), ref ctx);
            }
            else
            {
                //剩余空间
                double lastLen = curveLen % lineTypeLen;
                //线段线型数量
                ctx.count = Math.Floor(curveLen / lineTypeLen) + 1;
                // The leftover length plus the first dash is split evenly between the first and
                // last dash, which centres the pattern. For length 10, pattern length 4 and first
                // dash 2: leftover 2, offset (2 + 2) / 2 = 2.
                ctx.offset = (lastLen + ctx.firstLen) / 2;

                if (curve.IsClosed)
                {
                    // Closed curves have no visible ends, so the pattern starts at the first point
                    // and AddLastCycle runs a full extra cycle instead of a mirrored half dash.
                    ctx.offset = 0;
                }
                ctx.points2 = curve.GetPoints(-1, canvas.WcsToScrScale);
                ctx.pointsLenArr = new ListEx<(Vector2, Vector2, double)>();
                // Pairs adjacent sampled points into segments with their lengths; Split consumes
                // this queue.
                for (int i = 0; i < ctx.points2.Length - 1; i++)
                {
                    ctx.pointsLenArr.Add((ctx.points2[i], ctx.points2[i + 1], ctx.points2[i].DistanceTo(ctx.points2[i + 1])));
                }

                double len = ctx.pointsLenArr.Sum(pl => pl.Item3);
                // The sampled chord length is shorter than the true curve length on arcs, so
                // pattern lengths are shrunk to match. For example, 9.9 / 10 gives 0.99.
                ctx.scale = len / curveLen;

                AddFirstDash(ref ctx);

                //绘制每一循环的线
                AddMiddleCycles(ref ctx);

                //绘制最后一个循环
                AddLastCycle(ref ctx);
            }

            // Dashes are sent to the cache for every line width.
            RenderDashLines(ref ctx);
            RenderDashPoints(ref ctx);
            return ctx.cache;
        }
        /// <summary>
        /// Walks len units along the front of the segment queue and returns the points passed,
        /// starting at the current position. The segment where the walk ends is cut in place.
        /// Example: segments (0,0)-(4,0) and (4,0)-(4,3) with len 5 return (0,0), (4,0), (4,1) and
        /// leave ((4,1), (4,3), 2). A len of zero returns only the start point. A len longer than
        /// what remains consumes every segment. The queue must not be empty on entry.
        /// </summary>
        private static Vector2[] Split(ListEx<(Vector2, Vector2, double)> pointLens, double len)
        {
            ListEx<Vector2> ps = new ListEx<Vector2> { pointLens[0].Item1 };
            if (len != 0)
            {
                while (pointLens.Length > 0)
                {
                    var pl = pointLens[0];
                    var p1 = pl.Item1;
                    var p2 = pl.Item2;
                    var plen = pl.Item3;
                    // Strict comparison: a walk ending exactly on a segment end removes that
                    // segment rather than leaving a zero-length remainder.
                    if (len < plen)
                    {
                        var p = (p2 - p1) * (len / plen) + p1;
                        ps.Add(p);
                        pointLens[0] = (p, p2, plen - len);
                        break;
                    }
                    else
                    {
                        len -= plen;
                        ps.Add(p2);
                        pointLens.RemoveAt(0);
                    }
                }
            }

            return ps.ToArray();
        }

        internal static void RenderPointsLine(this LcCanvasGlobal canvas, LcPaint paint, Vector2[] points, bool isClosed, Vector2 offset)
        {
            RenderPointsLine(canvas, paint, points, isClosed, offset == null ? null : v =>
            {
                v.Add(offset);
            });
        }
        internal static void RenderPointsLine(this LcCanvasGlobal canvas, LcPaint paint, Vector2[] points, bool isClosed, Matrix3 m3)
        {
            RenderPointsLine(canvas, paint, points, isClosed, m3 == null ? null : v =>
            {
                v.ApplyMatrix3(m3);
            });
        }
        internal static void RenderPointsLine(this LcCanvasGlobal canvas, LcPaint paint, Vector2[] points, bool isClosed = false, Action<Vector2> pointTransform = null)
        {
            var cache = canvas.RenderCache.SetPaint(paint);
            // Closing appends the first point again when the last point differs. The new array is
            // built separately, so the caller's array is unchanged.
            if (isClosed && points[0] != points.Last())
            {
                points = points.Select(p => p).ToListEx().Push([points[0]]).ToArray();
            }
            if (paint.IsStroke)
            {
                cache.AddLine(points, pointTransform);
            }
            else
            {
                cache.AddShape(points.ToListEx(), null, pointTransform);
            }
        }

        /// <summary>
        /// Draws a polyline whose segments have start and end widths. It first builds two parallel
        /// edge-point lists for each segment, then stitches consecutive segments whose edges meet
        /// into ribbons. Each ribbon is filled as a polygon, and zero-width runs become plain
        /// lines.
        /// </summary>
        internal static void RenderPolylineWithLW(this LcCanvasGlobal canvas, LcPaint paint, Polyline2d polyline, Action<Vector2> pointTransform, double scale)
        {
            var cache = canvas.RenderCache.SetPaint(paint);
            var c2ps = polyline.Curve2ds.Select(c => (c, c.GetPoints(-1, canvas.WcsToScrScale * scale))).ToList();

            var allOffsets = new List<(Curve2d, List<Vector2>, List<Vector2>)>();

            for (int i = 0; i < polyline.Curve2ds.Count; i++)
            {
                var lastIndex = i - 1;
                var curve = polyline.Curve2ds[i];

                var lineWidth = polyline.LineWidths[i];

                var points = c2ps[i].Item2;
                var offsetPoints = new List<Vector2>();
                var offsetPoints2 = new List<Vector2>();

                //连续直线变化
                if ((lineWidth.Start == lineWidth.End && lineWidth.Start == 0))
                {
                    offsetPoints.AddRange(points.Select(point => point.Clone()));
                    offsetPoints2.AddRange(points.Select(point => point.Clone()));
                }
                else if (curve.Type == Curve2dType.Line)
                {
                    var l = curve as Line2d;
                    // The direction rotated by -90 degrees: (1, 0) gives (0, -1).
                    var normal = new Vector2(l.Dir.Y, -l.Dir.X);

                    var (s1, s2) = GeoUtil.WideningByNormal(l.Start, normal, lineWidth.Start);
                    var (e1, e2) = GeoUtil.WideningByNormal(l.End, normal, lineWidth.End);

                    // sn and sn2 are the directions of this segment's two edge lines, used below
                    // for intersections with neighbouring edges.
                    var sn = (e1 - s1).Normalize();
                    var sn2 = (e2 - s2).Normalize();

                    // A joint with a previous line whose widths are both nonzero reuses that
                    // segment's end-join points, so both segments share exact vertices and stay in
                    // one ribbon.
                    if (lastIndex >= 0 && polyline.Curve2ds[lastIndex] is Line2d last && polyline.LineWidths[lastIndex].End * polyline.LineWidths[lastIndex].Start != 0)
                    {
                        if (polyline.LineWidths[lastIndex].End != 0)
                        {
                            var os = allOffsets[lastIndex];
                            // Index 1 is the end-join entry, because each line segment stores
                            // exactly a start entry and an end entry.
                            offsetPoints.Add(os.Item2[1]);
                            offsetPoints2.Add(os.Item3[1]);
                        }
                        else
                        {
                            var ps = Intersect2d.LineWithLineInfinite(last.Start, last.Dir, s1, sn) ?? GetMid(last.Start, s1);
                            var ps2 = Intersect2d.LineWithLineInfinite(last.Start, last.Dir, s2, sn2) ?? GetMid(last.Start, s2);
                            offsetPoints.Add(ps);
                            offsetPoints2.Add(ps2);
                        }
                    }
                    else
                    {
                        offsetPoints.Add(s1);
                        offsetPoints2.Add(s2);
                    }

                    // The final segment ends on its own edge points.
                    if (i == polyline.Curve2ds.Count - 1)
                    {
                        offsetPoints.Add(e1);
                        offsetPoints2.Add(e2);
                    }
                    else
                    {
                        var nextIndex = i + 1;
                        var nextLW = polyline.LineWidths[nextIndex];
                        var nextCurve = polyline.Curve2ds[nextIndex];
                        if (nextCurve.Type == Curve2dType.Line)
                        {
                            // If the next segment starts at zero width, this one ends on its own
                            // edge points and no miter is computed.
                            if (nextLW.Start == 0)
                            {
                                offsetPoints.Add(e1);
                                offsetPoints2.Add(e2);
                            }
                            else
                            {
                                var nextLine = nextCurve as Line2d;
                                var (n1, n2) = GeoUtil.WideningByTangent(nextLine.Start, nextLine.Dir, nextLW.Start);
                                var (m1, m2) = GeoUtil.WideningByTangent(nextLine.End, nextLine.Dir, nextLW.End);

                                var sn3 = (m1 - n1).Normalize();
                                var sn4 = (m2 - n2).Normalize();

                                // Miter joint: each edge line of this segment meets the matching
                                // edge of the next one. Parallel edges give null, and the midpoint
                                // is used instead.
                                var ln = Intersect2d.LineWithLineInfinite(s1, sn, n1, sn3) ?? GetMid(s1, n1);
                                var ln2 = Intersect2d.LineWithLineInfinite(s2, sn2, n2, sn4) ?? GetMid(s2, n2);

                                offsetPoints.Add(ln);
                                offsetPoints2.Add(ln2);
                            }
                        }
                        else
                        {
                            // Any curve that is not a line is treated as an arc here. Edges end
                            // where they cross the normal through the arc's start, so they meet
                            // the arc's first widened samples.
                            var arcCurve = nextCurve as Arc2d;
                            var tangent = arcCurve.GetStartTangent();
                            var normal2 = new Vector2(0 - tangent.Y, tangent.X);

                            var ps = Intersect2d.LineWithLineInfinite(arcCurve.Startp, normal2, s1, sn) ?? GetMid(arcCurve.Startp, s1);
                            var ps2 = Intersect2d.LineWithLineInfinite(arcCurve.Startp, normal2, s2, sn2) ?? GetMid(arcCurve.Startp, s2);

                            offsetPoints.Add(ps);
                            offsetPoints2.Add(ps2);
                        }
                    }
                }
                else
                {
                    var arc = curve as Arc2d;

                    var wl = lineWidth.End - lineWidth.Start;

                    for (int j = 0; j < points.Length; j++)
                    {
                        var point = points[j];

                        // Width changes linearly along the samples. With 5 points and widths 1 to
                        // 3, the middle sample (mid 0.5) is offset by 2.
                        var mid = j / (double)(points.Length - 1);
                        var offset = lineWidth.Start + wl * mid;
                        var tangent = arc.GetTangentAt(mid);
                        var (ps, ps1) = GeoUtil.WideningByTangent(point, tangent, offset);

                        offsetPoints.Add(ps);
                        offsetPoints2.Add(ps1);
                    }
                }

                // Entries are appended in segment order, so index i matches segment i when a later
                // joint reads it back.
                allOffsets.Add((curve, offsetPoints, offsetPoints2));
            }

            //组装
            var shapes = new ListEx<Vector2[]>();
            var lines = new ListEx<Vector2>();

            // Holds the current ribbon as pairs of edge points (first edge, second edge).
            var curshape = new List<(Vector2, Vector2)>();
            void FlushShape()
            {
                // If every pair has identical edges, the ribbon has zero width and its consecutive
                // points become line segments. Otherwise an outline is built from the second edge
                // forward and the first edge backward: pairs (a1,a2),(b1,b2),(c1,c2) give
                // [a2,b2,c2,c1,b1,a1]. An empty ribbon adds nothing.
                if (curshape.All(c => c.Item2 == c.Item1))
                {
                    for (int i = 1; i < curshape.Count; i++)
                    {
                        lines.Push([curshape[i - 1].Item1, curshape[i].Item1]);
                    }
                }
                else
                {
                    var ss = new Vector2[curshape.Count * 2];
                    for (int i = 0; i < curshape.Count; i++)
                    {
                        ss[i] = curshape[i].Item2;
                        ss[2 * curshape.Count - i - 1] = curshape[i].Item1;
                    }
                    shapes.Push([ss]);
                }

                curshape = new List<(Vector2, Vector2)>();
            }

            for (int i = 0; i < allOffsets.Count; i++)
            {
                var (curve, point1, point2) = allOffsets[i];
                if (curshape.Count > 0)
                {
                    // A segment continues the ribbon only when its first edge pair equals the
                    // ribbon's last pair. Otherwise the ribbon is closed off and a new one starts.
                    if (curshape.Last().Item1 != point1[0] || curshape.Last().Item2 != point2[0])
                    {
                        FlushShape();
                    }
                }
                for (int j = 0; j < point1.Count; j++)
                {
                    var v21 = point1[j];
                    var v22 = point2[j];

                    curshape.Add((v21, v22));
                }
            }
            // Flushes the ribbon still open after the last segment.
            FlushShape();



            for (int i = 0; i < shapes.Length; i++)
            {
                var item = shapes[i];
                cache.AddShape(item.ToListEx(), null, pointTransform);
            }

            if (lines.Count > 0)
            {
                // lines stores endpoints in pairs, so it is read two at a time.
                for (int i = 0; i < lines.Length; i += 2)
                {
                    cache.AddLine([lines[i], lines[i + 1]], pointTransform);
                }
            }
        }
        /// <summary>
        /// Midpoint used as the joint when two edge lines are parallel.
        /// </summary>
        static Vector2 GetMid(Vector2 a, Vector2 b)
        {
            return (a + b).MultiplyScalar(0.5);
        }
        #endregion
        #region 线裁剪
        /// <summary>
        /// Each curve is clipped and drawn on its own, with the same offset.
        /// </summary>
        internal static void RenderCurvesWithClipRegion(this LcCanvasGlobal canvas, LcPaint paint, IEnumerable<Curve2d> curves, IEnumerable<ClipRegion> clipRegions, Vector2 offset = null)
        {
            foreach (var curve in curves)
            {
                canvas.RenderCurveWithClipRegion(paint, curve, clipRegions, offset);
            }
        }
        internal static void RenderCurveWithClipRegion(this LcCanvasGlobal canvas, LcPaint paint, Curve2d curve, IEnumerable<ClipRegion> clipRegions, Vector2 offset = null)
        {
            // With an offset, a translated clone is clipped instead of the curve itself.
            var toRs = ClipCurve(offset != null ? curve.Clone().Translate(offset) : curve, clipRegions);
            foreach (var item in toRs)
            {
                canvas.RenderCurve(paint, item);
            }
        }

        /// <summary>
        /// Lines are transformed exactly. Other curves are sampled, their points transformed in
        /// place, and the result re-wrapped as a polygon if closed or a point line if open, so
        /// clipping works on transformed polylines.
        /// </summary>
        internal static void RenderCurveWithClipRegion(this LcCanvasGlobal canvas, LcPaint paint, Curve2d curve, IEnumerable<ClipRegion> clipRegions, Matrix3 matrix, double scale = 0)
        {

            if (curve is Line2d line)
            {
                curve = matrix == null || matrix.IsIdentity()
                ? line.Clone()
               : (line.Clone() as Line2d).ApplyMatrix(matrix);
            }
            else
            {
                scale = scale == 0 ? GetMaxScale(matrix) : scale;
                var points = curve.GetPoints(-1, canvas.WcsToScrScale * scale);
                if (matrix != null && !matrix.IsIdentity())
                {
                    for (int i = 0; i < points.Length; i++)
                    {
                        points[i].ApplyMatrix3(matrix);
                    }
                }
                curve = curve.IsClosed
                    ? new Polygon2d { Points = points }
                    : new PointLine2d { Points = points.ToList() };
            }

            var toRs = ClipCurve(curve, clipRegions);
            foreach (var item in toRs)
            {
                canvas.RenderCurve(paint, item);
            }
        }

        internal static void RenderCurvesWithClipRegion(this LcCanvasGlobal canvas, LcPaint paint, IEnumerable<Curve2d> curves, IEnumerable<ClipRegion> clipRegions, Matrix3 matrix)
        {

            // The scale is computed once and passed to each curve, so no call recomputes it from
            // the matrix.
            double scale = GetMaxScale(matrix);
            foreach (var curve in curves)
            {
                canvas.RenderCurveWithClipRegion(paint, curve, clipRegions, matrix, scale);
            }

        }

        /// <summary>
        /// Clips in stages: each region is applied to every piece left by the previous region. With
        /// no regions the original curve comes back alone; pieces removed entirely leave an empty
        /// result.
        /// </summary>
        internal static Curve2d[] ClipCurve(Curve2d curve, IEnumerable<ClipRegion> clipRegions)
        {
            var toRs = new Curve2d[]
            {
                curve
            };
            foreach (var region in clipRegions)
            {
                toRs = toRs.SelectMany(c => c.ApplyClipregion(region)).ToArray();
            }

            return toRs;
        }
        /// <summary>
        /// Absolute values keep a mirrored axis from giving a negative scale; a matrix scaling by
        /// (-4, 2) gives 4.
        /// </summary>
        internal static double GetMaxScale(this Matrix3 matrix)
        {
            matrix.GetScale(out var sx, out var sy);
            return Math.Max(Math.Abs(sx), Math.Abs(sy));
        }

        #endregion



    }
}
