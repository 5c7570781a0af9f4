/*
 * Draws 2D curves on an LcCanvas2d with a dashed line-type pattern. It walks a tessellated copy of
 * the curve and cuts it into dashes, gaps, dots and anchor points for text or shapes. The offset
 * and matrix entry points wrap the core method in a point-transform closure, and fall back to
 * DrawCurveWithOutLineType when the line type has no draw commands. The core method sends a
 * polyline with any nonzero vertex width to the width-aware path in the region below, draws other
 * polylines one sub-curve at a time, and cuts any other curve with Split. Both paths scale the
 * pattern by LineTypeScale, centre it on open curves, push StreamRenderItem data onto
 * canvas._localRenderList, and draw text or shape elements after the geometry.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ThreeJs4Net
{
    public static class LcCanvas2dLineType
    {
        private enum RotateType { U, R, A }
        /// <summary>
        /// Per-thread scratch vector that both transform closures write into and return, so a
        /// transformed point must be used or cloned before the same thread transforms another
        /// point.
        /// </summary>
        private static Vector2 tmpV => ThreadContext.GetCurrThreadContext().Vector2;
        /// <summary>
        /// 绘制线型曲线
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="paint"></param>
        /// <param name="curve"></param>
        /// <param name="offset"></param>
        internal static void DrawWithLineType(this LcCanvas2d canvas, LcPaint paint, Curve2d curve, Vector2 offset, double matScale)
        {
            // A null offset passes a null transform. When the core method returns false because
            // the pattern is empty, the curve is drawn solid with the same offset.
            if (!DrawWithLineType(canvas, paint, curve, offset != null ? (p) => tmpV.Copy(p).Add(offset) : null, 1))
            {
                canvas.DrawCurveWithOutLineType(paint, curve, offset);
            }
        }
        /// <summary>
        /// 绘制线型曲线
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="paint"></param>
        /// <param name="curve"></param>
        /// <param name="matrix"></param>
        internal static void DrawWithLineType(this LcCanvas2d canvas, LcPaint paint, Curve2d curve, Matrix3 matrix, double matScale)
        {
            // matrix.GetMaxScale() is passed as the extra tessellation scale, so a curve enlarged
            // by the matrix is split into finer points when it is shorter than one pattern.
            if (!DrawWithLineType(canvas, paint, curve, (p) => tmpV.Copy(p).ApplyMatrix3(matrix), matrix.GetMaxScale()))//非坐标系下,应用矩阵
            {
                canvas.DrawCurveWithOutLineType(paint, curve, matrix);
            }
        }
        /// <summary>
        /// 绘制线型曲线
        /// </summary>
        /// <param name="paint"></param>
        /// <param name="curve"></param>
        /// <param name="pointTransform"></param>
        /// <returns></returns>
        internal static bool DrawWithLineType(this LcCanvas2d canvas, LcPaint paint, Curve2d curve, Func<Vector2, Vector2> pointTransform, double matScale)
        {
            // Returning false tells the two wrappers above to draw the curve without a line type.
            if (paint.LineType.DrawCommands == null || paint.LineType.DrawCommands.Length == 0)
            {
                return false;
            }

            // 多段线：按各顶点线宽画变宽虚线（闭合多段线若含线宽则一并支持）
            if (curve is Polyline2d polyline)
            {
                var lws = polyline.LineWidths;
                // A single vertex with a nonzero start or end width sends the whole polyline to
                // the width-aware path, which keeps one continuous pattern across all sub-curves.
                if (lws != null && lws.Any(l => l.Item1 != 0 || l.Item2 != 0))
                {
                    return DrawPolylineWithLWAndLineType(canvas, paint, polyline, pointTransform, matScale);
                }
                // Without widths, each sub-curve is drawn by a recursive call, so the pattern
                // restarts and is centred again on every segment. The per-call results are not
                // checked.
                foreach (var c in polyline.Curve2ds)
                {
                    DrawWithLineType(canvas, paint, c, pointTransform, matScale);
                }
                return true;
            }

            var ltScale = paint.LineTypeScale;
            var linetype = paint.LineType;
            var length = linetype.Length;
            var commands = linetype.DrawCommands;
            var specialLTInfos = new ListEx<(Vector2, SpecialLineTypeProps)>();
            if (ltScale != 1)
            {
                // Negative commands stay negative after scaling, so gaps keep their sign. For
                // example, commands [2, -1] with scale 3 become [6, -3] and a pattern length of 3
                // becomes 9.
                commands = commands.Select(c => c * ltScale).ToArray();
                length *= ltScale;
            }
            // Length of the first command regardless of sign. It sizes the partial dash at each
            // end of an open curve.
            var firstLen = Math.Abs(commands[0]);
            var totalLen = curve.Length;
            var lineList = new ListEx<Vector2[]>();
            var pointList = new ListEx<Vector2>();
            // When one pattern is longer than the whole curve, the curve is drawn as a single
            // solid run. A result of one point lands in the dot list.
            if (length > totalLen)
            {
                var ps = curve.GetPoints(-1, canvas.WcsToScrScale * matScale);
                addLine(ps);
            }
            else
            {
                // Number of pattern periods to place. For length 10 and period 4, mod is 2 and
                // count is 3. For length 8, mod is 0 and count becomes 3 instead of 2.
                var mod = totalLen % length;
                double count = Math.Ceiling(totalLen / length);
                if (mod == 0) count++;

                // Open curves start and end with equal partial dashes of (mod + firstLen) / 2.
                // With length 10, period 4 and a first command of 2, each end gets 2, and the
                // loops in between cover 2 * 4 - 2 = 6, summing to 10. Closed curves start at 0.
                double offset = curve.IsClosed ? 0 : (mod + firstLen) / 2;
                // Chord list of (start, end, length) built from the tessellated points. Split
                // consumes it from the front, shortening or removing entries.
                var points = curve.GetPoints(-1, canvas.WcsToScrScale);
                var pointsLenArr = new ListEx<(Vector2, Vector2, double)>();
                for (int i = 0; i < points.Length - 1; i++)
                {
                    pointsLenArr.Add((points[i], points[i + 1], points[i].DistanceTo(points[i + 1])));
                }
                var lenSum = pointsLenArr.Sum(pl => pl.Item3);
                // Ratio of tessellated chord length to true curve length. Every command is
                // multiplied by it so the dashes add up to the chords actually walked. For
                // example, an arc of true length 10 whose chords sum to 9.9 gives 0.99.
                var scale = lenSum / totalLen;
                // The three steps must run in this order because each one consumes chord length
                // from the front of pointsLenArr: the lead dash, then the middle periods, then the
                // tail.
                splitLine();
                splitTextAndShape();
                splitCommands();

                void splitCommands()
                {
                    // A zero first command draws no tail dash, only a dot at the curve's last
                    // tessellated point.
                    if (firstLen == 0)
                    {
                        addLine(points.Last());
                        return;
                    }
                    // On an open curve the tail is a single dash of the same length as the lead,
                    // which closes the centred layout.
                    if (offset > 0)
                    {
                        addLine(Split(pointsLenArr, offset * scale));
                        return;
                    }
                    // On a closed curve the offset is 0, so the tail runs one more full pattern
                    // and stops early once the chords are used up.
                    for (int j = 0; j < commands.Length; j++)
                    {
                        var c = commands[j];
                        c *= scale;
                        var ps = Split(pointsLenArr, Math.Abs(c));
                        if (c >= 0)
                            addLine(ps);
                        if (pointsLenArr.Length == 0) break;
                    }
                }
                void splitTextAndShape()
                {
                    // Runs count - 1 periods and skips the first command of the first period,
                    // because the lead dash from splitLine already stands in for it.
                    for (int i = 0; i < count - 1; i++)
                    {
                        for (int j = 0; j < commands.Length; j++)
                        {
                            if (!(i == 0 && j == 0))
                            {
                                var c = commands[j];
                                // A command index listed in TextShapeInfo only records the current
                                // chord start as the anchor. This path consumes no curve length
                                // for that command.
                                if (linetype.TextShapeInfo != null && linetype.TextShapeInfo.TryGetValue(j, out SpecialLineTypeProps tsProps))
                                {
                                    var p = pointsLenArr.FirstOrDefault().Item1;
                                    specialLTInfos.Add((p, tsProps));
                                }
                                else
                                {
                                    c *= scale;
                                    var ps = Split(pointsLenArr, Math.Abs(c));
                                    // A zero-length command still passes the sign test. Split then
                                    // returns one point, so it becomes a dot.
                                    if (c >= 0)
                                        addLine(ps);
                                }
                            }
                        }
                    }
                }
                void splitLine()
                {
                    // With offset 0 on a closed curve, Split returns just the first point, so the
                    // curve begins with a dot.
                    var ps = Split(pointsLenArr, offset * scale);
                    if (firstLen == 0)
                    {
                        addLine(points.Last());
                    }
                    else
                    {
                        addLine(ps);
                    }

                }
            }

            void addLine(params Vector2[] ps)
            {
                // A one-point result goes to the dot list and anything longer to the polyline
                // list, so each is drawn with its own primitive.
                if (ps.Length == 1)
                {
                    pointList.Add(ps[0]);
                }
                else
                {
                    lineList.Add(ps);
                }
            }
            // Dashes are emitted for every line width.
            {
                var icolor = paint.Color.GetHexABGR();
                void drawLineList()
                {
                    if (lineList.Length > 0)
                    {
                        // Each polyline piece is reserved as a quad of four vertices and six
                        // indices. A run of 3 points therefore needs 8 vertices and 12 indices.
                        var verCount = lineList.Sum(l => l.Length - 1) * 4;
                        var indiceCount = (verCount / 4) * 6;
                        var data = new StreamRenderData(verCount, indiceCount)
                        {
                            ByBlockState = paint.RenderByBlockState
                        };

                        for (int i = 0; i < lineList.Length; i++)
                        {
                            var ps = lineList[i];
                            for (int j = 0; j < ps.Length - 1; j++)
                            {
                                data.DrawLine(ps[j], ps[j + 1], 0, icolor, pointTransform);
                            }
                        }

                        var renderItem = new StreamRenderItem
                        {
                            Type = RenderItemEnum.Data,
                            Data = data
                        };
                        // Geometry is queued on the canvas's local render list rather than drawn
                        // immediately.
                        canvas._localRenderList.AddLast(renderItem);
                    }
                }
                void drawPointList()
                {
                    if (pointList.Length > 0)
                    {
                        // Each dot is also reserved as four vertices and six indices.
                        var verCount = pointList.Count * 4;
                        var indiceCount = (verCount / 4) * 6;
                        var data = new StreamRenderData(verCount, indiceCount);
                        data.DrawPoints(pointList.ToArray(), icolor, pointTransform);
                        var renderItem = new StreamRenderItem
                        {
                            Type = RenderItemEnum.Data,
                            Data = data
                        };
                        canvas._localRenderList.AddLast(renderItem);
                    }
                }
                void drawTextsAndShapes()
                {
                    for (int i = 0; i < specialLTInfos.Length; i++)
                    {
                        var (p, sltProps) = specialLTInfos[i];
                        // The offsets of text and shapes scale with the line-type scale, just like
                        // the dash lengths.
                        var xOffset = sltProps.Xoffset * ltScale;
                        var yOffset = sltProps.Yoffset * ltScale;
                        var angle = GetTextRotation(sltProps, curve, p);
                        var tp = GetTextPosition(sltProps, curve, p, xOffset, yOffset, out Vector2 rotP);
                        if (sltProps is TextLineTypeProps ts)
                        {
                            var textStyle = canvas.GetTextStyle(ts.TextStyle);
                            // A text style size of 0 makes the element's Scale the absolute
                            // height. Otherwise the two are multiplied. For example, style size
                            // 2.5, Scale 0.5 and line-type scale 2 give 2.5.
                            var size = textStyle.TextSize == 0 ? ts.Scale : textStyle.TextSize * ts.Scale;
                            size *= ltScale;
                            var textPaint = new LcTextPaint
                            {
                                FontName = textStyle.FontFileName,
                                FontName2 = textStyle.BigFontFileName,
                                Size = size,
                                Rotation = angle,
                                WordSpace = size / 10,
                                Color = paint.Color,
                                Position = tp,
                                RotateP = rotP,
                                WidthFactor = textStyle.WidthFactor
                            };
                            var matrix = new Matrix3();
                            // For upright text pointing against the X axis, a half-turn around the
                            // rotated text centre keeps it readable; DrawText2 below receives this
                            // matrix.
                            if (sltProps.RotateType == LineTypeRotateType.U && TangentialDirec(curve, p).X < 0)
                            {
                                var pCenter = TextManager.GetNormalBox(new LcTextParams
                                {
                                    TextStyleName = textStyle.FontFileName,
                                    TextStyleName2 = textStyle.BigFontFileName,
                                    Size = size,
                                    WidthFactor = textStyle.WidthFactor
                                }, ts.Text).GetCenter().Add(tp).RotateAround(tp, MathEx.DegToRad(angle));
                                matrix = new Matrix3().MakeRotationAround(pCenter, Math.PI);
                            }
                            canvas.DrawText2(textPaint, ts.Text, matrix);
                        }
                        else
                        {
                            var sl = sltProps as ShapeLineTypeProps;
                            // Any element that is not text is drawn as a shape through this cast,
                            // with an identity matrix and the computed rotation point.
                            canvas.DrawShape(sl, ltScale, tp, paint.Color, new Matrix3(), rotP);
                        }
                    }
                }
                // Dashes are queued first, then dots, then text and shapes, so the latter are
                // drawn over the line.
                drawLineList();
                drawPointList();
                drawTextsAndShapes();
            }
            return true;
        }
        /// <summary>
        /// 根据长度将直线、圆弧或椭圆弧分割成多个直线点集
        /// </summary>
        /// <param name="pointLens"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        private static Vector2[] Split(ListEx<(Vector2, Vector2, double)> pointLens, double len)
        {
            // Walks len along the chord list, collecting the current start point, every fully
            // consumed chord end, and an interpolated point where len runs out. The consumed part
            // is removed from the list, so the next call starts there. With chords [3, 5] and len
            // 4, it returns three points, and the second chord becomes 4 long starting 1 unit in.
            // A len of 0 returns just the start point. Reads entry 0 first, so the list must not
            // be empty.
            var lines = new ListEx<Vector2>();
            lines.Add(pointLens[0].Item1);
            if (len != 0)
            {
                while (pointLens.Length > 0)
                {
                    var p1 = pointLens[0].Item1;
                    var p2 = pointLens[0].Item2;
                    var dis = pointLens[0].Item3;
                    // The strict comparison means a len that ends exactly on a chord end removes
                    // that chord. The next loop pass then adds the next chord's start again, as a
                    // zero-length step.
                    if (len < dis)
                    {
                        var p = ((p2 - p1) * (len / dis)).Add(p1);
                        lines.Add(p);
                        pointLens[0] = (p, p2, dis - len);
                        break;
                    }
                    // When the chords run out before len does, the points gathered so far are
                    // returned.
                    len -= dis;
                    lines.Add(p2);
                    pointLens.RemoveAt(0);
                }
            }
            return lines.ToArray();
        }

        private static double GetTextRotation(SpecialLineTypeProps ltProps, Curve2d curve, Vector2 p)
        {
            // The element's own Rotation is added to the tangent angle in degrees.
            var td = ltProps.Rotation;
            double d = 0;
            var type = ltProps.RotateType;

            var dr = TangentialDirec(curve, p);
            switch (type)
            {
                // U and R follow the curve tangent taken in the clockwise-aware form. For example,
                // tangent (0, 1) gives 90, and with Rotation 10 the result is 100.
                case LineTypeRotateType.U:
                case LineTypeRotateType.R:
                    dr = TangentialDirec(curve, p, true);
                    d = MathEx.RadianToDegree(Math.Atan2(dr.Y, dr.X));
                    break;
                // A keeps only the element's fixed Rotation.
                case LineTypeRotateType.A:
                    break;
            }
            return td + d;
        }

        private static Vector2 GetTextPosition(SpecialLineTypeProps linetypeProps, Curve2d curve, Vector2 p, double xOffset, double yOffset, out Vector2 rotateP)
        {
            var type = linetypeProps.RotateType;

            // U, R and A all replace this with the clockwise-aware tangent.
            var dr = TangentialDirec(curve, p);
            rotateP = null;
            switch (type)
            {
                case LineTypeRotateType.U:
                case LineTypeRotateType.R:
                case LineTypeRotateType.A:
                    dr = TangentialDirec(curve, p, true);
                    break;
            }
            // Normal is the tangent rotated a quarter turn counterclockwise and normalised. The y
            // offset moves the element along it.
            var normal = dr.Clone().RotateAround(new Vector2(), Math.PI / 2).Normalize();
            // For example, tangent (1, 0) with x offset 2 and y offset 1 places the element at p +
            // (2, 1). The tangent is used as returned, without normalising.
            var nP = p.Clone().AddScaledVector(dr, xOffset).AddScaledVector(normal, yOffset);
            // rotateP is always null here, so the rotation point always equals the returned
            // position.
            if (rotateP == null) rotateP = nP;
            return nP;
        }
        /// <summary>
        /// 圆弧的切线方向
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        private static Vector2 TangentialDirec(Curve2d curve, Vector2 p, bool isClockWise = false)
        {
            // Curve types other than line, arc and polyline return the zero vector.
            var dr = new Vector2();
            if (curve is Line2d l)
            {
                dr = l.Dir.Clone();
            }
            else if (curve is Arc2d a)
            {
                // The arc's own direction picks the tangent. When the flag is set on a clockwise
                // arc, the tangent is reversed.
                dr = Arc2d.ArcTangential1(a, p.Clone(), a.IsClockwise);
                if (isClockWise && a.IsClockwise) dr.Negate();
            }
            else if (curve is Polyline2d pl)
            {
                // Finds the sub-curve holding p. When no index is found, the first hit from
                // PointIndexOfCurve supplies both the sub-curve index and the point, and the
                // lookup recurses into that sub-curve.
                int index = pl.GetIndex(p);
                if (index == -1)
                {
                    var ptis = pl.PointIndexOfCurve(p);
                    index = ptis.Select(x => x.Item3).ToList().FirstOrDefault();
                    p = ptis.Select(x => x.Item1).ToList()[0];
                }

                dr = TangentialDirec(pl.Curve2ds[index], p, isClockWise);
            }
            return dr;
        }
        #region 线宽线型优化

        private static Vector2 tmpV2 = new Vector2();

        private static bool DrawPolylineWithLWAndLineType(LcCanvas2d canvas, LcPaint paint, Polyline2d polyline, Func<Vector2, Vector2> pointTransform, double matScale)
        {
            // Width-aware version of the core method. Each tessellated chord also stores the index
            // of the sub-curve it lies on and the parameter t at its start, so every dash point
            // can be given an interpolated width. Dashes are measured as offsets from the polyline
            // start rather than cut off the chord list.
            var ltScale = paint.LineTypeScale;
            var linetype = paint.LineType;
            var length = linetype.Length;
            var commands = linetype.DrawCommands;

            // Returns false on an empty pattern, just like the core method.
            if (commands == null || commands.Length == 0)
                return false;

            if (ltScale != 1)
            {
                commands = commands.Select(c => c * ltScale).ToArray();
                length *= ltScale;
            }

            var totalLen = polyline.Length;
            var firstLen = Math.Abs(commands[0]);

            // Entries are (start, end, chord length, sub-curve index, t at chord start).
            var pointsLenArr = new ListEx<(Vector2, Vector2, double, int, double)>();
            double accumulatedLen = 0;
            var points = polyline.GetPoints(-1, canvas.WcsToScrScale);

            for (int i = 0; i < points.Length - 1; i++)
            {
                var p1 = points[i];
                var p2 = points[i + 1];
                var segmentLen = p1.DistanceTo(p2);
                // The position is looked up by comparing the running chord length against true
                // sub-curve lengths.
                var (curveIndex, t) = GetCurveIndexAndT(polyline, accumulatedLen, totalLen);
                pointsLenArr.Add((p1, p2, segmentLen, curveIndex, t));
                accumulatedLen += segmentLen;
            }

            var lenSum = pointsLenArr.Sum(pl => pl.Item3);
            // Same chord-to-true-length ratio as in the core method. Dash lengths and offsets are
            // multiplied by it.
            var scale = lenSum / totalLen;

            var dashSegments = new ListEx<(ListEx<Vector2>, ListEx<(double, double)>)>();
            var specialLTInfos = new ListEx<(Vector2, SpecialLineTypeProps)>();

            // A polyline shorter than one pattern is collected as one dash spanning the whole
            // chord length.
            if (length > totalLen)
            {
                CollectDashSegment(polyline, pointsLenArr, 0, lenSum, dashSegments, scale);
            }
            else
            {
                var mod = totalLen % length;
                double count = Math.Ceiling(totalLen / length);
                if (mod == 0) count++;

                // Open polylines get equal lead and tail dashes of (mod + firstLen) / 2. Closed
                // ones get none, as there is no tail step for them here.
                double offset = polyline.IsClosed ? 0 : (mod + firstLen) / 2;
                double currentOffset = 0;

                // Lead dash. The offsets that follow start after it, in chord length.
                if (offset > 0 && firstLen > 0)
                {
                    var offsetLen = offset * scale;
                    CollectDashSegment(polyline, pointsLenArr, currentOffset, offsetLen, dashSegments, scale);
                    currentOffset += offsetLen;
                }

                // Middle periods skip the first command of the first period, just like
                // splitTextAndShape, because the lead dash stands in for it.
                for (int i = 0; i < count - 1; i++)
                {
                    for (int j = 0; j < commands.Length; j++)
                    {
                        if (!(i == 0 && j == 0))
                        {
                            var c = commands[j];
                            var scaledLen = c * scale;

                            // Unlike the core method, a text or shape command here also advances
                            // the offset by its length.
                            if (linetype.TextShapeInfo != null && linetype.TextShapeInfo.TryGetValue(j, out var tsProps))
                            {
                                var textPos = GetPointAtLength(pointsLenArr, currentOffset);
                                specialLTInfos.Add((textPos, tsProps));
                                currentOffset += Math.Abs(scaledLen);
                            }
                            else
                            {
                                // Negative commands are gaps and only advance the offset. A zero
                                // command reaches CollectDashSegment, which ignores lengths of 0
                                // or less, so no dot is drawn.
                                if (scaledLen >= 0)
                                {
                                    CollectDashSegment(polyline, pointsLenArr, currentOffset, Math.Abs(scaledLen), dashSegments, scale);
                                }
                                currentOffset += Math.Abs(scaledLen);
                            }
                        }
                    }
                }

                // Tail dash of the same length as the lead, starting wherever the periods ended.
                if (offset > 0 && firstLen > 0)
                {
                    var tailOffset = offset * scale;
                    CollectDashSegment(polyline, pointsLenArr, currentOffset, tailOffset, dashSegments, scale);
                }
            }

            // Dashes with fewer than two points are skipped.
            foreach (var (points_, widths_) in dashSegments)
            {
                if (points_.Length >= 2)
                {
                    DrawDashSegmentWithWidth(canvas, paint, points_, widths_, pointTransform, matScale);
                }
            }

            // Text and shapes are drawn after all dashes, so they sit on top.
            DrawSpecialLineTypeElements(canvas, paint, polyline, specialLTInfos, ltScale, pointTransform);

            return true;
        }

        private static (int curveIndex, double t) GetCurveIndexAndT(Polyline2d polyline, double accumulatedLen, double totalLen)
        {
            // Walks sub-curve lengths to find the one containing accumulatedLen and its fraction.
            // For example, lengths [4, 6] and position 5 give index 1 and t = 1/6. Positions past
            // the end give the last index with t = 1.
            double currentLen = 0;
            for (int i = 0; i < polyline.Curve2ds.Count; i++)
            {
                var curveLen = polyline.Curve2ds[i].Length;
                // A zero-length sub-curve never passes this test, so the division below never
                // divides by zero.
                if (accumulatedLen < currentLen + curveLen)
                {
                    var t = (accumulatedLen - currentLen) / curveLen;
                    return (i, Math.Max(0, Math.Min(1, t)));
                }
                currentLen += curveLen;
            }
            return (polyline.Curve2ds.Count - 1, 1);
        }

        private static void CollectDashSegment(Polyline2d polyline, ListEx<(Vector2, Vector2, double, int, double)> pointsLenArr,
            double startOffset, double length, ListEx<(ListEx<Vector2>, ListEx<(double, double)>)> dashSegments, double scale)
        {
            // Lengths of zero or less add nothing.
            if (length <= 0)
                return;

            var segPoints = new ListEx<Vector2>();
            var segWidths = new ListEx<(double, double)>();
            double remainingLen = length;
            bool isFirst = true;

            // Trimming and removal below work on pl, the result of Clone. startOffset is measured
            // from the front of the list passed in.
            var pl = pointsLenArr.Clone();

            // Skips startOffset of chord length. A chord cut part-way is replaced by its remaining
            // part, with t advanced to match.
            while (startOffset > 0 && pl.Length > 0)
            {
                var (p1, p2, segLen, curveIdx, t1) = pl[0];
                if (startOffset < segLen)
                {
                    var splitT = startOffset / segLen;
                    var newP1 = p1.Clone().Add(p2.Clone().Sub(p1).MultiplyScalar(splitT));
                    // Advances t by the cut length relative to the sub-curve length, matching how
                    // piece start parameters are estimated; with t1 0.5, a cut of 1 on a sub-curve
                    // of 10 gives 0.6.
                    var newT1 = Math.Min(1, t1 + startOffset / polyline.Curve2ds[curveIdx].Length);

                    pl[0] = (newP1, p2, segLen - startOffset, curveIdx, newT1);
                    break;
                }
                else
                {
                    startOffset -= segLen;
                    pl.RemoveAt(0);
                }
            }

            while (remainingLen > 0 && pl.Length > 0)
            {
                var (p1, p2, segLen, curveIdx, t1) = pl[0];

                // The first point of the dash carries the width at its chord's starting t.
                if (isFirst)
                {
                    segPoints.Push(p1.Clone());
                    var w = GetLineWidthAt(polyline, curveIdx, t1);
                    segWidths.Push((w.startWidth, w.endWidth));
                    isFirst = false;
                }

                // A fully consumed chord adds its end point with the width at t = 1 of its
                // sub-curve, then drops out.
                if (remainingLen >= segLen)
                {
                    segPoints.Push(p2.Clone());
                    var w = GetLineWidthAt(polyline, curveIdx, 1);
                    segWidths.Push((w.startWidth, w.endWidth));
                    remainingLen -= segLen;
                    pl.RemoveAt(0);
                }
                else
                {
                    // A partly consumed chord is cut where the dash ends. The width is taken at t
                    // advanced by the consumed length relative to the sub-curve length, capped at
                    // 1.
                    var splitT = remainingLen / segLen;
                    var newP2 = p1.Clone().Add(p2.Clone().Sub(p1).MultiplyScalar(splitT));
                    var newT2 = Math.Min(1, t1 + remainingLen / polyline.Curve2ds[curveIdx].Length);

                    segPoints.Push(newP2);
                    var w = GetLineWidthAt(polyline, curveIdx, newT2);
                    segWidths.Push((w.startWidth, w.endWidth));

                    pl[0] = (newP2, p2, segLen - remainingLen, curveIdx, newT2);
                    remainingLen = 0;
                }
            }

            // A dash that found no chord length gets no entry.
            if (segPoints.Length >= 2)
            {
                dashSegments.Push((segPoints, segWidths));
            }
        }

        private static (double startWidth, double endWidth) GetLineWidthAt(Polyline2d polyline, int curveIndex, double t)
        {
            // Missing widths, or an index beyond the width list, count as zero width.
            if (polyline.LineWidths == null || curveIndex >= polyline.LineWidths.Count)
                return (0, 0);

            var lw = polyline.LineWidths[curveIndex];
            // Linear blend between the sub-curve's start and end widths, returned as one width on
            // both sides. For example, (2, 4) at t = 0.25 gives (2.5, 2.5).
            var w = lw.Item1 + (lw.Item2 - lw.Item1) * t;
            return (w, w);
        }

        /// <summary>
        /// 实线样式绘制虚线段按端点线宽生成变宽四边形，替代 StreamRenderData.DrawLine 的均匀端点宽
        /// </summary>
        private static void DrawDashSegmentWithWidth(LcCanvas2d canvas, LcPaint paint,
            ListEx<Vector2> points, ListEx<(double, double)> widths,
            Func<Vector2, Vector2> pointTransform, double matScale)
        {
            // Builds filled outlines from the dash points and their widths. A dash with no width
            // at all is drawn as plain stroked line quads instead.
            if (points.Length < 2)
                return;

            var icolor = paint.Color.GetHexABGR();

            // Without any width the dash is queued as thin line quads marked IsStroke, four
            // vertices and six indices per piece.
            if (widths.All(w => w == (0, 0)))
            {
                var verCount = (points.Length - 1) * 4;
                var indiceCount = (verCount / 4) * 6;
                var data = new StreamRenderData(verCount, indiceCount)
                {
                    ByBlockState = paint.RenderByBlockState,
                    IsStroke = true
                };

                for (int i = 0; i < points.Length - 1; i++)
                {
                    data.DrawLine(points[i], points[i + 1], 0, icolor, pointTransform);
                }

                canvas._localRenderList.AddLast(new StreamRenderItem
                {
                    Type = RenderItemEnum.Data,
                    Data = data
                });
                return;
            }

            var shapes = new ListEx<Vector2[]>();
            // Holds (side 1, side 2) point pairs along the current ribbon. PackShape turns them
            // into one closed outline.
            var curShape = new List<(Vector2, Vector2)>();
            // Side points closer than this count as the same point when joining pieces.
            var epsilon = 1e-3;

            for (int i = 0; i < points.Length - 1; i++)
            {
                var p1 = points[i];
                var p2 = points[i + 1];
                var w1 = widths[i].Item1;
                var w2 = widths[i + 1].Item1;

                // A piece with zero width at both ends breaks the ribbon. The pairs so far are
                // packed, and a new outline starts after it.
                if (w1 == 0 && w2 == 0)
                {
                    if (curShape.Count > 0)
                    {
                        PackShape(curShape, shapes);
                        curShape = new List<(Vector2, Vector2)>();
                    }
                    continue;
                }

                var normalize = p2.Clone().Sub(p1);
                // Pieces of zero length are skipped because they have no direction for a normal.
                if (normalize.LengthSq().IsEqualZero())
                    continue;

                normalize.Normalize();
                // Normal is the piece direction rotated a quarter turn clockwise.
                var normal = new Vector2(normalize.Y, -normalize.X);

                // Side points at each end of the piece, widened by that end's width. lTangent and
                // rTangent follow the two sides from start to end.
                var (lsp1, lsp2) = GeoUtil.WideningByNormal(p1, normal, w1);
                var (lep1, lep2) = GeoUtil.WideningByNormal(p2, normal, w2);

                var lTangent = (lep1 - lsp1).Normalize();
                var rTangent = (lep2 - lsp2).Normalize();

                if (curShape.Count > 0)
                {
                    // When the new piece starts exactly where the last pair ended, as with
                    // collinear pieces of matching width, only its end pair is added.
                    if (curShape.Last().Item1.DistanceTo(lsp1) < epsilon &&
                        curShape.Last().Item2.DistanceTo(lsp2) < epsilon)
                    {
                        curShape.Add((lep1, lep2));
                    }
                    else
                    {
                        // Otherwise a corner pair is computed from the neighbouring pieces and
                        // inserted before the end pair, unless it matches the last pair.
                        var (originPoint1, originPoint2) = ResolveDashSegmentJoint(points, widths, i, (lsp1, lsp2), lTangent, rTangent, normal);

                        if (curShape.Last().Item1.DistanceTo(originPoint1) >= epsilon ||
                            curShape.Last().Item2.DistanceTo(originPoint2) >= epsilon)
                        {
                            curShape.Add((originPoint1, originPoint2));
                        }
                        curShape.Add((lep1, lep2));
                    }
                }
                else
                {
                    // The first piece of an outline adds both its start and end pairs.
                    curShape.Add((lsp1, lsp2));
                    curShape.Add((lep1, lep2));
                }
            }

            if (curShape.Count > 0)
            {
                PackShape(curShape, shapes);
            }

            // Each outline is filled without holes, as one non-stroke render item.
            if (shapes.Count > 0)
            {
                var data = new StreamRenderData
                {
                    ByBlockState = paint.RenderByBlockState,
                    IsStroke = false
                };
                data.DrawShape(shapes.Select(s => (s, (ListEx<Vector2[]>)null)).ToArray(), pointTransform, icolor);

                canvas._localRenderList.AddLast(new StreamRenderItem
                {
                    Type = RenderItemEnum.Data,
                    Data = data
                });
            }
        }

        /// <summary>
        /// 解析虚线段交点（补偿线宽变化导致的错位）
        /// </summary>
        private static (Vector2, Vector2) ResolveDashSegmentJoint(ListEx<Vector2> points, ListEx<(double, double)> widths,
            int segmentIndex, (Vector2, Vector2) startWPoints, Vector2 leftTangent, Vector2 rightTangent, Vector2 currentNormal)
        {
            // The first piece has no previous piece, so its own start side points are used.
            if (segmentIndex <= 0)
                return startWPoints;

            var lastP1 = points[segmentIndex - 1];
            var lastP2 = points[segmentIndex];
            var lastW1 = widths[segmentIndex - 1].Item1;
            var lastW2 = widths[segmentIndex].Item1;

            var lastNormalize = lastP2.Clone().Sub(lastP1);
            if (lastNormalize.LengthSq().IsEqualZero())
                return startWPoints;

            lastNormalize.Normalize();
            var lastNormal = new Vector2(lastNormalize.Y, -lastNormalize.X);

            var (osp1, osp2) = GeoUtil.WideningByNormal(lastP1, lastNormal, lastW1);
            var (oep1, oep2) = GeoUtil.WideningByNormal(lastP2, lastNormal, lastW2);

            // When the previous piece narrows to zero width, each side line of the current piece
            // is met with the previous centre line. When they do not cross (null), the midpoint of
            // the previous end and the side point is used.
            if (lastW2 == 0)
            {
                var p1 = Intersect2d.LineWithLineInfinite(lastP1, lastNormalize, startWPoints.Item1, leftTangent)
                    ?? GetMidPoint(lastP2, startWPoints.Item1);
                var p2 = Intersect2d.LineWithLineInfinite(lastP1, lastNormalize, startWPoints.Item2, rightTangent)
                    ?? GetMidPoint(lastP2, startWPoints.Item2);
                return (p1, p2);
            }

            // When a next piece exists with nonzero start width, each corner point is where a line
            // through the previous piece's start side point, running along the current side
            // direction, meets the next piece's side line.
            if (segmentIndex < points.Length - 2)
            {
                var nextP1 = points[segmentIndex + 1];
                var nextP2 = points[segmentIndex + 2];
                var nextW1 = widths[segmentIndex + 1].Item1;
                var nextW2 = widths[segmentIndex + 2].Item1;

                var nextNormalize = nextP2.Clone().Sub(nextP1);
                // A next piece of zero length or zero start width falls through to the normal-line
                // rule below.
                if (!nextNormalize.LengthSq().IsEqualZero() && nextW1 > 0)
                {
                    nextNormalize.Normalize();
                    var nextNormal = new Vector2(nextNormalize.Y, -nextNormalize.X);

                    var (nsp1, nsp2) = GeoUtil.WideningByNormal(nextP1, nextNormal, nextW1);
                    var (nep1, nep2) = GeoUtil.WideningByNormal(nextP2, nextNormal, nextW2);

                    var nTangent = (nep1 - nsp1).Normalize();
                    var nrTangent = (nep2 - nsp2).Normalize();

                    var p1 = Intersect2d.LineWithLineInfinite(osp1, leftTangent, nsp1, nTangent)
                        ?? GetMidPoint(oep1, startWPoints.Item1);
                    var p2 = Intersect2d.LineWithLineInfinite(osp2, rightTangent, nsp2, nrTangent)
                        ?? GetMidPoint(oep2, startWPoints.Item2);
                    return (p1, p2);
                }
            }

            // Default corner: the current side lines meet the line through the joint vertex along
            // the current normal. When there is no intersection, the previous piece's end side
            // points are used.
            var finalP1 = Intersect2d.LineWithLineInfinite(points[segmentIndex], currentNormal, startWPoints.Item1, leftTangent)
                ?? oep1;
            var finalP2 = Intersect2d.LineWithLineInfinite(points[segmentIndex], currentNormal, startWPoints.Item2, rightTangent)
                ?? oep2;
            return (finalP1, finalP2);
        }

        private static Vector2 GetMidPoint(Vector2 a, Vector2 b)
        {
            // Average of the two points, used as a fallback corner.
            return a.Clone().Add(b).MultiplyScalar(0.5);
        }

        private static void PackShape(List<(Vector2, Vector2)> curShape, ListEx<Vector2[]> shapes)
        {
            // Fewer than two pairs, or pairs whose two side points coincide everywhere, enclose no
            // area and are dropped.
            if (curShape.Count < 2)
                return;

            if (curShape.All(c => c.Item1.Equals(c.Item2)))
                return;

            // Side 2 points run forward and side 1 points run backward to close the loop. For
            // pairs (a0,b0), (a1,b1), (a2,b2), the result is b0, b1, b2, a2, a1, a0.
            var shape = new Vector2[curShape.Count * 2];
            for (int i = 0; i < curShape.Count; i++)
            {
                shape[i] = curShape[i].Item2;
                shape[2 * curShape.Count - i - 1] = curShape[i].Item1;
            }
            shapes.Push(shape);
        }

        private static Vector2 GetPointAtLength(ListEx<(Vector2, Vector2, double, int, double)> pointsLenArr, double length)
        {
            // An empty chord list gives the origin.
            if (pointsLenArr.Length == 0)
                return new Vector2();

            double accumulated = 0;
            for (int i = 0; i < pointsLenArr.Length; i++)
            {
                var segment = pointsLenArr[i];
                // Interpolates inside the first chord that reaches the requested length. With
                // chords [3, 5] and length 4, the point lies 1/5 of the way along the second
                // chord. Length 0 gives the first chord's start.
                if (accumulated + segment.Item3 >= length)
                {
                    var t = (length - accumulated) / segment.Item3;
                    return segment.Item1.Clone().Add(segment.Item2.Clone().Sub(segment.Item1).MultiplyScalar(t));
                }
                accumulated += segment.Item3;
            }
            // Lengths past the end give the last chord's end point.
            return pointsLenArr[pointsLenArr.Length - 1].Item2.Clone();
        }

        private static void DrawSpecialLineTypeElements(LcCanvas2d canvas, LcPaint paint, Polyline2d polyline,
            ListEx<(Vector2, SpecialLineTypeProps)> specialLTInfos, double ltScale, Func<Vector2, Vector2> pointTransform)
        {
            // Same element drawing as drawTextsAndShapes in the core method. Angle and tangent
            // come from the whole polyline, with the position then passed through the transform.
            if (specialLTInfos.Length == 0)
                return;

            for (int i = 0; i < specialLTInfos.Length; i++)
            {
                var (p, sltProps) = specialLTInfos[i];

                var xOffset = sltProps.Xoffset * ltScale;
                var yOffset = sltProps.Yoffset * ltScale;
                var angle = GetTextRotation(sltProps, polyline, p);
                var tp = GetTextPosition(sltProps, polyline, p, xOffset, yOffset, out Vector2 rotP);
                // Tangents are looked up on the untransformed polyline geometry; the resulting
                // position is transformed afterwards.
                if (pointTransform != null)
                {
                    tp = pointTransform(tp).Clone();
                    rotP = tp;
                }

                if (sltProps is TextLineTypeProps ts)
                {
                    var textStyle = canvas.GetTextStyle(ts.TextStyle);
                    var size = textStyle.TextSize == 0 ? ts.Scale : textStyle.TextSize * ts.Scale;
                    size *= ltScale;

                    var textPaint = new LcTextPaint
                    {
                        FontName = textStyle.FontFileName,
                        FontName2 = textStyle.BigFontFileName,
                        Size = size,
                        Rotation = angle,
                        WordSpace = size / 10,
                        Color = paint.Color,
                        Position = tp,
                        RotateP = rotP,
                        WidthFactor = textStyle.WidthFactor
                    };

                    var matrix = new Matrix3();
                    // The half-turn for upright text facing against the X axis mirrors the core
                    // method, using the polyline tangent at the untransformed anchor.
                    if (sltProps.RotateType == LineTypeRotateType.U && TangentialDirec(polyline, p).X < 0)
                    {
                        var pCenter = TextManager.GetNormalBox(new LcTextParams
                        {
                            TextStyleName = textStyle.FontFileName,
                            TextStyleName2 = textStyle.BigFontFileName,
                            Size = size,
                            WidthFactor = textStyle.WidthFactor
                        }, ts.Text).GetCenter().Add(tp).RotateAround(tp, MathEx.DegToRad(angle));
                        matrix = new Matrix3().MakeRotationAround(pCenter, Math.PI);
                    }
                    canvas.DrawText2(textPaint, ts.Text, matrix);
                }
                else if (sltProps is ShapeLineTypeProps sl)
                {
                    // Elements that are neither text nor shape are skipped.
                    canvas.DrawShape(sl, ltScale, tp, paint.Color, new Matrix3(), rotP);
                }
            }
        }
        #endregion
    }
}
