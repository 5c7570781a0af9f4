/*
 * Converts 2D curves, text, shape line-type glyphs and block references into stream render items
 * for a canvas that holds its screen size and its world/screen scales. Each draw call samples
 * curves at the current WcsToScrScale, may move points through a matrix or offset lambda, and
 * packs strokes or filled shapes into StreamRenderData objects. Those objects are appended to
 * _localRenderList, the main shared state; CommitLocalDraw hands that list to FillRenderQueue and
 * PopRenderList hands it to the caller, and each then starts a fresh list. Block references go
 * through DrawContainerRef, which may rebuild the block's queue with clipping, by-block colour and
 * xref cycle checks before wrapping it. Scales and delegates come from Copy or the internal
 * setters, and FillRenderQueue comes from SetFillRenderQueue.
 */
using AlbeDor.MathLib;
using AlbeDor.Runtime.CadCanvasGL;
using AlbeDor.SHX;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ThreeJs4Net;
using Color = AlbeDor.MathLib.Color;

namespace ThreeJs4Net
{
    /// <summary>
    /// Between commits it keeps no geometry of its own, only the view metrics, the delegates that
    /// resolve blocks and by-block parameters, and the pending render list.
    /// </summary>
    public class LcCanvas2d
    {
        /// <summary>
        /// Replaces Width and Height and recomputes both diagonals from them. DiagonalLengthWorld
        /// is DiagonalLength times the current ScrToWcsScale, so that scale must already be set: a
        /// diagonal of 500 with ScrToWcsScale 0.1 gives 50 world units. Returns this for chaining.
        /// </summary>
        public virtual LcCanvas2d Resize(double width, double height)
        {
            //重新定义宽高,并且生成diag初始值为浏览器宽和高的对角线的距离,允许传入负值
            var tempWidth = Width;
            var tempHeight = Height;
            var tempDiagonalLength=DiagonalLength;
            this.Width = width;
            this.Height = height;
            DiagonalLength = MathEx.GetDiagonalLength(Width, Height); //diagonalLength for fixed text or etc.->UI
            DiagonalLengthWorld = DiagonalLength * ScrToWcsScale;
            var scale = DiagonalLength / tempDiagonalLength;
            return this;
        }

        /// <summary>
        /// 区域颜色渲染
        /// </summary>
        /// <param name="paint"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public virtual void DrawRect(LcPaint paint, double x, double y, double width, double height)
        {
            // Walks (x,y), (x+w,y), (x+w,y+h), (x,y+h) and back to the start so the stroke closes,
            // and a non-stroke paint fills the same loop. For x 0, y 0, width 3, height 2 the loop
            // is (0,0),(3,0),(3,2),(0,2),(0,0).
            var p1 = new Vector2(x, y);
            var p2 = new Vector2(x + width, y + height);
            var r_points=new Vector2[] { p1,
                new Vector2(x+ width, y),
                p2,
                new Vector2(x, y+height),
                p1};
            DrawPointsLine(paint, r_points);
        }



        /// <summary>
        /// A null or identity matrix skips the per-point transform. Otherwise each end point is
        /// copied into the thread scratch vector and moved by the matrix as DrawPointsLine consumes
        /// it, so start and end themselves are not modified.
        /// </summary>
        public virtual void DrawLine(LcPaint paint, Vector2 start, Vector2 end, Matrix3 matrix = null)
        {
            if (matrix == null || matrix.IsIdentity())
            {
                DrawPointsLine(paint, new Vector2[] { start,
                end });
            }
            else
            {
                DrawPointsLine(paint, (v) => 
                {
                    return tmpV.Copy(v).ApplyMatrix3(matrix);
                }, new Vector2[] { start,
                end});
            }
        }

        /// <summary>
        /// 线型渲染
        /// </summary>
        /// <param name="paint"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        public virtual void DrawLine(LcPaint paint, Vector2 start, Vector2 end)
        {
            DrawPointsLine(paint, new Vector2[] { start,
                end });
        }

        /// <summary>
        /// Adds offset to both end points while they are emitted, without touching the caller's
        /// vectors; the offset branch of DrawCurveWithOutLineType uses it.
        /// </summary>
        private void DrawLine(LcPaint paint, Vector2 start, Vector2 end, Vector2 offset)
        {
            DrawPointsLine(paint, (v) => {
                return tmpV.Copy(v).Add(offset);
            }, new Vector2[] { start,
                end });
        }

        public virtual void DrawArc(LcPaint paint, Vector2 center, double radius, double startAngle, double endAngle, bool isClockwise, Matrix3 matrix = null)
        {
            if (matrix == null)
            {
                DrawArc(paint, center, radius, startAngle, endAngle, isClockwise);
                return;
            }

            // Reads the matrix's per-axis scale and its rotation; a zero scale on either axis
            // collapses the arc, so nothing is drawn.
            matrix.GetScaleAndAngle(out Vector2 scales, out double angleChange);
            if (scales.X == 0 || scales.Y == 0)
            {
                //缩放为0
                return;
            }

            var x = Math.Abs(scales.X);
            var y = Math.Abs(scales.Y);

            // Equal magnitudes keep the transformed arc circular: the centre moves, the radius
            // scales by the common factor, and the angles only shift or mirror.
            if (x == y)
            {
                center = tmpV.Copy(center).ApplyMatrix3(matrix);
                radius *= x;
                if (scales.X == scales.Y)
                {
                    //x:-1,y:-1 或者 x:1,y:1  等比缩放，只需要转动角度
                    if (scales.X < 0)
                    {
                        // Negating both axes is a half turn, so π joins the rotation.
                        angleChange += Math.PI;
                    }
                    startAngle += angleChange;
                    endAngle += angleChange;
                }
                else
                {
                    //x:1,y:-1; 或者 x:-1,y:1;   等比缩放，角度要倒过来 cad中的角度
                    //由于是等比缩放，所以结构不会变化，只是形成了镜像效果,所以改变角度方向。
                    isClockwise = !isClockwise;
                    // A mirror reverses the sweep direction and reflects each angle, then the
                    // rotation is added. With scales (1,-1) and no rotation a start angle of π/4
                    // becomes -π/4; with scales (-1,1) it becomes 3π/4.
                    startAngle = AngleChangeByScale(startAngle) + angleChange;
                    endAngle = AngleChangeByScale(endAngle) + angleChange;
                }

                DrawArc(paint, center, radius, startAngle, endAngle, isClockwise);
            }
            else
            {
                // Unequal scales turn the circle into an ellipse. The arc is therefore sampled in
                // its own space, with density from the screen scale times the larger of |sx| and
                // |sy|, and each sample is then moved by the matrix, so the result is a polyline
                // and not an arc.
                var scale = Math.Max(x, y);
                var points = Arc2d.GetPoints(-1, WcsToScrScale * scale, center, radius, startAngle, endAngle, isClockwise);
                if (matrix != null)
                {
                    //将Arc按比例变形
                    for (int i = 0; i < points.Length; i++)
                    {
                        points[i].ApplyMatrix3(matrix);
                    }
                }
                DrawPointsLine(paint, points);
            }

            // Reflects an angle across the axis the mirror keeps: θ becomes π - θ when X is
            // negated and -θ otherwise.
            double AngleChangeByScale(double tmpAngle)
            {
                if (scales.X < 0)
                {
                    return Math.PI / 2 - (tmpAngle - Math.PI / 2);
                }
                return 0 - (tmpAngle - 0);
            }
        }





        /// <summary>
        /// A circular arc is an ellipse with both radii equal and no rotation.
        /// </summary>
        public virtual void DrawArc(LcPaint paint, Vector2 center, double radius, double startAngle, double endAngle, bool isClockwise)
        {
            DrawEllipse(paint, center, radius, radius, startAngle, endAngle, 0, isClockwise);
        }

        public virtual void DrawEllipse(LcPaint paint, Vector2 center, double radiusX, double radiusY, double startAngle, double endAngle, double rotation, bool isClockwise)
        {
            // Samples at the current WcsToScrScale, so the point count follows the zoom; the
            // samples are drawn as one polyline or one fill depending on the paint.
            var points = Ellipse2d.GetPoints(-1, WcsToScrScale, center, radiusX, radiusY, startAngle, endAngle, rotation, isClockwise);
            DrawPointsLine(paint,points);
        }

        public virtual void DrawPointsLine(LcPaint paint, params Vector2[] points)
        {
            // The points are drawn in order, with no transform.
            DrawPointsLine(paint,null,points);
        }

        /// <summary>
        /// A stroke paint becomes one StreamRenderData with a segment between each pair of
        /// consecutive points. Any other paint hands the whole list to DrawShapes as one fill with
        /// no holes. Either way a single render item is appended to _localRenderList.
        /// </summary>
        private void DrawPointsLine(LcPaint paint, Func<Vector2, Vector2> pointTransform, params Vector2[] points)
        {
            if (paint.IsStroke)
            {
                // Reserves four vertices and six indices per segment, so five points give four
                // segments, 16 vertices and 24 indices.
                int vertexCount = (points.Length - 1) * 4;
                int indexCount = (points.Length - 1) * 6;
                uint color = paint.Color.GetHexABGR();

                var data = new StreamRenderData(vertexCount, indexCount);
                data.ByBlockState = paint.RenderByBlockState;
                data.IsStroke = true;

                // The previous point is kept in the tmpV2 field and not in the thread scratch
                // vector. Each transform writes its result into tmpV and would otherwise overwrite
                // the remembered point.
                Vector2 pre = tmpV2;

                for (int i = 0; i < points.Length; i++)
                {
                    var p = points[i];
                    if (pointTransform != null)
                    {
                        // Copies into scratch first, so the transform never modifies the caller's
                        // array.
                        p = tmpV.Copy(p);
                        p = pointTransform(p);
                    }

                    if (i > 0)
                    {
                        data.DrawLine(pre, p, 1, color, null);
                    }
                    // Copies the value and not the reference, since p may be the scratch vector
                    // that the next point's transform reuses.
                    pre.Copy(p);
                }

                _localRenderList.AddLast(new StreamRenderItem()
                {
                    Type = RenderItemEnum.Data,
                    Data = data
                });
            }
            else
            {
                // The points become a single outline with a null hole list.
                DrawShapes(paint, pointTransform, (points, null));
            }
        }
      

        public virtual void DrawLoopWithHoles(LcPaint paint, Curve2d outLoop, params Curve2d[] innerLoops)
        {
            double scale = this.WcsToScrScale;
            // Samples the outer loop and each inner loop at the screen scale and fills the outer
            // area minus the holes as one shape.
            DrawShapes(paint, null, (outLoop.GetPoints(-1, scale), innerLoops.Select(hole => hole.GetPoints(-1, scale)).ToListEx()));
        }

        public virtual void DrawShapes(LcPaint paint, Curve2d outLoop, Curve2d[] innerLoops, Matrix3 matrix)
        {
            double scale = this.WcsToScrScale;
            // The same fill as DrawLoopWithHoles, except that each sampled point is passed through
            // matrix while the data is built.
            DrawShapes(paint, p => tmpV.Copy(p).ApplyMatrix3(matrix), (outLoop.GetPoints(-1, scale), innerLoops.Select(hole => hole.GetPoints(-1, scale)).ToListEx()));
        }
        public virtual void DrawShapes(LcPaint paint, Curve2d outLoop, Curve2d[] innerLoops, Vector2 offset)
        {
            double scale = this.WcsToScrScale;
            // The same fill, with each sampled point shifted by offset while the data is built.
            DrawShapes(paint, p => tmpV.Copy(p).Add(offset), (outLoop.GetPoints(-1, scale), innerLoops.Select(hole => hole.GetPoints(-1, scale)).ToListEx()));
        }
        private void DrawShapes(LcPaint paint, Func<Vector2, Vector2> pointTransform = null, params (Vector2[] shape, ListEx<Vector2[]> holes)[] shapes)
        {
            // Builds every shape and its holes into one filled StreamRenderData in the paint's
            // colour; an empty shape list appends nothing.
            if (shapes.Length > 0)
            {
                var data = new StreamRenderData();
                data.ByBlockState = paint.RenderByBlockState;
                data.DrawShape(shapes, pointTransform, paint.Color.GetHexABGR());
                data.IsStroke = false;

                _localRenderList.AddLast(new StreamRenderItem()
                {
                    Type = RenderItemEnum.Data,
                    Data = data
                });
            }
        }

        public virtual void DrawCurve(LcPaint paint, Curve2d curve, Matrix3 matrix)
        {
            // Line types apply to every curve except the unbounded XLine2d and Ray2d, which always
            // draw solid. The pattern is scaled by the largest scale factor of matrix, so dashes
            // stretch with the geometry.
            if (paint.LineType != null &&
                    !(curve is XLine2d) && !(curve is Ray2d))
            {
                LcCanvas2dLineType.DrawWithLineType(this, paint, curve, matrix, LcCanvasGrpExt.GetMaxScale(matrix));
            }
            else
            {
                DrawCurveWithOutLineType(paint, curve, matrix);
            }
        }

        public void DrawCurveWithOutLineType(LcPaint paint, Curve2d curve, Matrix3 matrix)
        {
            // Dispatches on the concrete curve type, and the first match wins; a curve that
            // matches no branch, such as an ellipse here, falls through to sampling at the screen
            // scale.
            if (curve is XLine2d xline)
            {
                // Infinite lines and rays are emitted as ray data for the renderer. The origin is
                // moved by the matrix on a clone, so the curve itself is untouched, and the true
                // flag marks an XLine2d as extending both ways.
                var origin = matrix != null ? xline.Origin.Clone().ApplyMatrix3(matrix) : xline.Origin.Clone();
                DrawRay(origin, xline.Direction.Clone(), true, paint);
                return;
            }
            else if (curve is Ray2d ray)
            {
                var origin = matrix != null ? ray.Origin.Clone().ApplyMatrix3(matrix) : ray.Origin.Clone();
                DrawRay(origin, ray.Direction.Clone(), false, paint);
                return;
            }


            if (curve is Point2d point)
            {
                var data = new StreamRenderData();
                data.ByBlockState = paint.RenderByBlockState;
                // Reserves room for one quad, enough for the single point marker.
                data.Init(4, 6);
                data.DrawPoints(new Vector2[] { point.XY }, paint.Color.GetHexABGR(), matrix != null ? v => tmpV.Copy(v).ApplyMatrix3(matrix) : null);
                _localRenderList.AddLast(new StreamRenderItem()
                {
                    Type = RenderItemEnum.Data,
                    Data = data
                });
                return;
            }
            if (curve is Line2d line)
            {
                DrawLine(paint,line.Start,line.End, matrix);
                return;
            }

            if (curve is Arc2d arc)
            {
                DrawArc(paint, arc.Center, arc.Radius, arc.StartAngle, arc.EndAngle, arc.IsClockwise,matrix);
                return;
            }
            if (curve is Circle2d cir)
            {
                // A circle is a full anticlockwise sweep from 0 to 2π through the matrix-aware arc
                // path.
                DrawArc(paint, cir.Center, cir.Radius, 0, Math.PI + Math.PI, false,matrix);
                return;
            }


            if (curve is Polygon2d pol)
            {
                var pts = pol.Points;
                DrawPointsLine(paint, matrix != null ? v => tmpV.Copy(v).ApplyMatrix3(matrix) : null
                , pts.ToArray());
                return;
            }

            if (curve is Polyline2d pl)
            {
                
                var lws = pl.LineWidths;
                // A polyline with any nonzero start or end width first gets filled outlines from
                // DrawPolylineWithLW; its centreline is drawn after that in either case.
                if (lws!=null && lws.Any(l=>l.Item1!=0 || l.Item2!=0))
                {
                    DrawPolylineWithLW(paint, pl, matrix != null ? v => tmpV.Copy(v).ApplyMatrix3(matrix) : null,1);
                }
                // Joins all segments into one point run, so the whole polyline is one stroke or
                // one fill.
                var pts = GetPolylinePoints(pl);
                DrawPointsLine(paint, matrix != null ? v => tmpV.Copy(v).ApplyMatrix3(matrix) : null
                    , pts.ToArray());

                return;
            }

            // Any other curve is sampled at the screen scale and each sample is moved by matrix
            // while drawing.
            var points = curve.GetPoints(-1, this.WcsToScrScale);
            DrawPointsLine(paint, matrix != null ? v => tmpV.Copy(v).ApplyMatrix3(matrix) : null
                , points);
        }

        public virtual void DrawCurve(LcPaint paint, Curve2d curve, Vector2 offset = null)
        {
            // Unlike the matrix overload, every curve type goes to the line-type path when the
            // paint has one. The pattern scale stays at 1 because a pure offset resizes nothing.
            if (paint.LineType != null)
            {
                LcCanvas2dLineType.DrawWithLineType(this, paint, curve, offset, 1);
            }
            else
            {
                DrawCurveWithOutLineType(paint, curve, offset);
            }
        }

        public void DrawRay(Vector2 origin, Vector2 dir, bool doubleDir, LcPaint paint)
        {
            // Records the origin, the direction and the double-sided flag as ray data instead of
            // vertices; the data reserves one quad and is appended like any other draw.
            var srenderRayData = new StreamRenderRayData()
            {
                Start = origin,
                Dir = dir,
                IColor = paint.Color.GetHexABGR(),
                isDoubleSide = doubleDir,
            };    

            var data = new StreamRenderData();
            data.ByBlockState = paint.RenderByBlockState;
            data.RayData = srenderRayData;
            data.Init(4, 6);

            _localRenderList.AddLast(new StreamRenderItem()
            {
                Type = RenderItemEnum.Data,
                Data = data
            });
        }

        public void DrawCurveWithOutLineType(LcPaint paint, Curve2d curve, Vector2 offset)
        {
            // Mirrors the matrix version, but arcs and circles keep their exact shape by moving
            // only the centre, because a translation changes neither radius nor angles.
            if (curve is XLine2d xline)
            {
                var origin = offset != null ? xline.Origin.Clone().Add(offset) : xline.Origin.Clone();
                DrawRay(origin, xline.Direction.Clone(), true, paint);
                return;
            }
            else if (curve is Ray2d ray)
            {
                var origin = offset != null ? ray.Origin.Clone().Add(offset) : ray.Origin.Clone();
                DrawRay(origin, ray.Direction.Clone(), false, paint);
                return;
            }

            if (curve is Point2d point)
            {
                var data = new StreamRenderData();
                data.ByBlockState = paint.RenderByBlockState;
                data.DrawPoints(new Vector2[] { point.XY },
                    paint.Color.GetHexABGR(), offset != null ? v => tmpV.Copy(v).Add(offset) : null);
                _localRenderList.AddLast(new StreamRenderItem()
                {
                    Type = RenderItemEnum.Data,
                    Data = data
                });
            }
            else

            if (curve is Line2d line)
            {
                if (offset == null)
                {
                    DrawLine(paint, line.Start, line.End);
                }
                else
                {
                    DrawLine(paint, line.Start, line.End, offset);
                }

            }
            else if (curve is Arc2d arc)
            {
                var center = arc.Center;
                if (offset != null)
                {
                    center = tmpV.Copy(center).Add(offset);
                }
                // The arc keeps its radius, angles and direction; only the centre has moved.
                DrawArc(paint, center, arc.Radius, arc.StartAngle, arc.EndAngle, arc.IsClockwise);
            }
            else if (curve is Circle2d cir)
            {
                var center = cir.Center;
                if (offset != null)
                {
                    center = tmpV.Copy(center).Add(offset);
                }
                // A full anticlockwise sweep from 0 to 2π around the shifted centre.
                DrawArc(paint, center, cir.Radius, 0, Math.PI + Math.PI, false);
            }
            else if (curve is Ellipse2d ell)
            {
                var scale = this.WcsToScrScale;
                var points = curve.GetPoints(-1, scale);
                DrawPointsLine(paint, offset != null ? v => tmpV.Copy(v).Add(offset) : null
                  , points);
            }
            else if (curve is Polygon2d pol)
            {
                var pts = pol.Points;
                DrawPointsLine(paint, offset != null ? v => tmpV.Copy(v).Add(offset) : null
                , pts);
            }
            else if (curve is Polyline2d pl)
            {
                ListEx<Vector2> pts = null;
                
                var lws = pl.LineWidths;
                if (lws != null  && lws.Any(l => l.Item1 != 0 || l.Item2 != 0))
                {
                    // Nonzero widths first produce filled outlines, and the centreline below is
                    // drawn as well.
                    DrawPolylineWithLW(paint, pl, offset != null ? v => tmpV.Copy(v).Add(offset) : null,1);
                }
                
                pts = GetPolylinePoints(pl);
                // A polyline that yields no points draws nothing further.
                if (pts != null && pts.Length>0)
                {
                    DrawPointsLine(paint, offset != null ? v => tmpV.Copy(v).Add(offset) : null
                   , pts.ToArray());
                    pts = null;
                    return;
                }

                return;
            }
            else
            {
                var points = curve.GetPoints(-1, WcsToScrScale);
                DrawPointsLine(paint, offset != null ? v => tmpV.Copy(v).Add(offset) : null
                    , points);
            }
        }

        private ListEx<Vector2> GetPolylinePoints(Polyline2d polyline)
        {
            // Concatenates segment points and drops the first point of every later segment,
            // because it repeats the previous segment's end. Lines A-B and B-C give [A, B, C], and
            // an arc after them adds its sampled points after its start.
            ListEx<Vector2> pts = new ListEx<Vector2>();
            for (int i = 0; i < polyline.Curve2ds.Count; i++)
            {
                var c = polyline.Curve2ds[i];
                if (c is Line2d line2d)
                {
                    if (i == 0)
                    {
                        pts.Push(line2d.Start, line2d.End);
                    }
                    else
                    {
                        pts.Push(line2d.End);
                    }
                }
                else
                {
                    // Segments that are not lines are sampled at the current screen scale.
                    var points = c.GetPoints(-1, WcsToScrScale);
                    for (int j = (i == 0 ? 0 : 1); j < points.Length; j++)
                    {
                        pts.Push(points[j]);
                    }
                }
            }
            return pts;
        }

        /// <summary>
        /// Builds two offset rails, outer and inner, for each segment and joins the rails of
        /// neighbouring line segments at mitred corners. Runs of widened pairs then become closed
        /// polygons and zero-width runs become plain lines. scale multiplies the screen scale used
        /// to sample arcs.
        /// </summary>
        internal void DrawPolylineWithLW(LcPaint paint, Polyline2d polyline, Func<Vector2, Vector2> pointTransform, double scale) 
        {
            // Samples every segment once up front, so the next segment's points can be read while
            // the current one is widened.
            var outlines = polyline.Curve2ds.Select(c => (c, c.GetPoints(-1, this.WcsToScrScale * scale))).ToList();

            // One entry per segment, in order; later iterations read earlier entries to reuse a
            // shared corner.
            var points = new List<(Curve2d curve, List<Vector2> outVectors, List<Vector2> inVectors)>();

            var intersect = new Dictionary<Line2d, (Vector2, Vector2)>();

            for (int i = 0; i < polyline.Curve2ds.Count; i++)
            {
                var ni = i - 1;
                var curve = polyline.Curve2ds[i];
                var lw = polyline.LineWidths[i];
                var segPoints = outlines[i].Item2;
                var outVectorPoints = new List<Vector2>();
                var inVectorPoints = new List<Vector2>();
                // A zero-width segment gets identical rails, which the assembly step below
                // recognises and draws as a thin line.
                if (lw.Item1 == lw.Item2 && lw.Item1 ==0)
                {
                    outVectorPoints.AddRange(segPoints.Select(point => point.Clone()));
                    inVectorPoints.AddRange(segPoints.Select(point => point.Clone()));
                }
                else if (curve.Type == Curve2dType.Line)
                {
                    var s = (curve as Line2d);

                    //get normal by start to end
                    var normal = new Vector2(
                        s.Dir.Y,
                        -s.Dir.X
                    );

                    //get normal base on pen/lineweight  result to same normal,offset is not same
                    var softouter = s.Start.WideningByNormal(normal, lw.Item1);
                    // Each end is widened by its own width, which gives a tapered quad; the rail
                    // directions below follow the taper and not the centreline.
                    var enoouter = s.End.WideningByNormal(normal, lw.Item2);

                    // Unit directions of the outer and inner rails, used to extend them as
                    // infinite lines when a corner is sought.
                    var dirouter = (enoouter.Item1 - softouter.Item1).Normalize();
                    var dirinner = (enoouter.Item2 - softouter.Item2).Normalize();
                    if (ni >= 0)
                    {
                        // The start corner is shared only when the previous segment is a line with
                        // both widths nonzero; otherwise this segment starts with its own square
                        // end.
                        if (polyline.Curve2ds[ni] is Line2d pre &&
                            (polyline.LineWidths[ni].Item2 * polyline.LineWidths[ni].Item1) != 0)
                        {
                            //intersect cur shape start vector with pre shape normal vector and bisect the line intersect with two normal
                            if (polyline.LineWidths[ni].Item2 != 0)
                            {
                                var shape = points[ni];
                                // Index 1 holds the end corner that the previous iteration
                                // computed against this segment, so both polygons meet at the same
                                // points.
                                outVectorPoints.Add(shape.outVectors[1]);
                                inVectorPoints.Add(shape.inVectors[1]);
                            }
                            else
                            {
                                var outPts = Intersect2d.LineWithLineInfinite(pre.Start, pre.Dir, softouter.Item1, dirouter)
                                ?? GetMid(pre.Start, softouter.Item1);

                                var inPts = Intersect2d.LineWithLineInfinite(pre.Start, pre.Dir, softouter.Item2, dirinner)
                                ?? GetMid(pre.Start, softouter.Item2);
                                outVectorPoints.Add(outPts);
                                inVectorPoints.Add(inPts);
                            }
                        }
                        else
                        {
                            outVectorPoints.Add(softouter.Item1);
                            inVectorPoints.Add(softouter.Item2);
                        }
                    }
                    else
                    {
                        // The first segment always starts square.
                        outVectorPoints.Add(softouter.Item1);
                        inVectorPoints.Add(softouter.Item2);
                    }
                    // The last segment always ends square.
                    if (i == polyline.Curve2ds.Count - 1)
                    {
                        //last curve
                        outVectorPoints.Add(enoouter.Item1);
                        inVectorPoints.Add(enoouter.Item2);
                    }
                    else
                    {
                        var ti = i + 1;
                        var lw2 = polyline.LineWidths[ti];
                        var curve2 = polyline.Curve2ds[ti];
                        var shape2 = outlines[ti].Item2;

                        if (curve2.Type == Curve2dType.Line)
                        {
                            //line to line
                            if (lw2.Item1 == 0)
                            {
                                //截断，不会交集形成尖角,去掉第一个点，让最后一个点添加小线段
                                outVectorPoints.Add(enoouter.Item1);
                                inVectorPoints.Add(enoouter.Item2);
                            }
                            else
                            {
                                var ln2 = curve2 as Line2d;

                                // The next segment's rails are built the same way, so outer meets
                                // outer and inner meets inner.
                                var softouter2 = ln2.Start.WideningByTangent(ln2.Dir, lw2.Item1);
                                var enoouter2 = ln2.End.WideningByTangent(ln2.Dir, lw2.Item2);


                                var dirouter2 = (enoouter2.Item1 - softouter2.Item1).Normalize();
                                var dirinner2 = (enoouter2.Item2 - softouter2.Item2).Normalize();

                                // The mitre corner is where the current outer rail crosses the
                                // next outer rail. Parallel rails have no crossing, and the
                                // midpoint of their start points is used instead.
                                var outPts = Intersect2d.LineWithLineInfinite(softouter.Item1, dirouter, softouter2.Item1, dirouter2)
                                    ?? GetMid(softouter.Item1, softouter2.Item1);

                                // The same corner search for the inner rails.
                                var inPts = Intersect2d.LineWithLineInfinite(softouter.Item2, dirinner, softouter2.Item2, dirinner2)
                                 ?? GetMid(softouter.Item2, softouter2.Item2);

                                outVectorPoints.Add(outPts);
                                inVectorPoints.Add(inPts);
                            }
                        }
                        else
                        {

                            //cur is line and next is arc
                            //arc tangent 
                            var arc = curve2 as Arc2d;
                            var tangent = arc.GetStartTangent();

                            // The arc's start tangent turned a quarter turn gives its radial
                            // direction at the start point. Each rail ends where it crosses that
                            // radial line, so it meets the arc's widened start.
                            var normal2 = new Vector2(-tangent.Y,tangent.X);

                            var pout = Intersect2d.LineWithLineInfinite(arc.Startp, normal2, softouter.Item1, dirouter) 
                                ?? GetMid(arc.Startp, softouter.Item1);
                            var pin = Intersect2d.LineWithLineInfinite(arc.Startp, normal2, softouter.Item2, dirinner)
                                ?? GetMid(arc.Startp, softouter.Item2);

                            outVectorPoints.Add(pout);
                            inVectorPoints.Add(pin);
                        }
                    }
                }
                else
                {
                    // Any segment that is not a line is treated as an arc and widened point by
                    // point along its tangent.
                    var path = curve as Arc2d;

                    var lwd = lw.Item2 - lw.Item1;
                    var max = segPoints.Length - 1;

                    for (int j = 0; j < segPoints.Length; j++)
                    {
                        var p = segPoints[j];
                        var t = (double)j / max;
                        // Width is interpolated linearly by sample index. With start width 0, end
                        // width 2 and five samples, max is 4, and the middle sample j 2 has t 0.5
                        // and width 1.
                        var lwi = lw.Item1 + lwd * t;
                        // The tangent is taken at the same fraction t as the width.
                        var tan = path.GetTangentAt(t);

                        var res = p.WideningByTangent(tan, lwi);
                        outVectorPoints.Add(res.Item1);
                        inVectorPoints.Add(res.Item2);
                    }
                }
                points.Add((curve, outVectorPoints, inVectorPoints));
            }

            // shapes collects closed rings, lines collects segment end points in pairs, and
            // curshape is the run of (outer, inner) pairs being assembled.
            var shapes = new ListEx<Vector2[]>();
            var lines = new ListEx<Vector2>();
            var curshape = new List<(Vector2, Vector2)>();

            void FlushShape()
            {
                // Ends the current run. A run in which every pair has outer equal to inner has no
                // width and becomes segments between consecutive outer points; otherwise the run
                // becomes one ring.
                if (curshape.All(c => c.Item2 == c.Item1))
                {
                    for (int j = 1; j < curshape.Count; j++)
                    {
                        lines.Push(curshape[j - 1].Item1, curshape[j].Item1);
                    }
                }
                else
                {
                    var shape = new Vector2[curshape.Count * 2];
                    for (int j = 0; j < curshape.Count; j++)
                    {
                        shape[j] = curshape[j].Item2;
                        // The ring lists inner points forward and then outer points backward, so
                        // it closes around the band: pairs (o0,i0),(o1,i1),(o2,i2) give [i0, i1,
                        // i2, o2, o1, o0].
                        shape[curshape.Count * 2 - j - 1] = curshape[j].Item1;
                    }
                    shapes.Push(shape);
                }

                curshape = new List<(Vector2, Vector2)>();
            }

            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];

                if (curshape.Count > 0)
                {
                    var last = curshape.Last();
                    // A segment continues the current run only when its first pair matches the
                    // run's last pair and that pair has width. Any mismatch, including a
                    // zero-width joint, closes the run, so the next segment starts a new ring.
                    if (last.Item1 != p.Item2[0] || last.Item2 != p.Item3[0] || last.Item1 == last.Item2)
                    {
                        //只要不相等就截断
                        FlushShape();
                    }
                }

                for (int j = 0; j < p.Item2.Count; j++)
                {
                    var c1 = p.Item2[j];
                    var c2 = p.Item3[j];
                    curshape.Add((c1, c2));
                }
            }

            //最后一个添加
            FlushShape();

            if (shapes.Count > 0)
            {
                // Rings are filled without holes and go through the same point transform as the
                // centreline.
                DrawShapes(paint, pointTransform, shapes.Select(s => (s, (ListEx<Vector2[]>)null)).ToArray());
            }

            if (lines.Count > 0)
            {
                // Each pair of entries is one segment, so six entries give three segments, 12
                // vertices and 18 indices.
                int lineCount = lines.Count / 2;
                var data = new StreamRenderData(lineCount * 4, lineCount * 6);
                data.ByBlockState = paint.RenderByBlockState;
                var color = paint.Color.GetHexABGR();

                for (int i = 0; i < lines.Length; i += 2)
                {
                    // These segments use the paint's LineWidth and apply pointTransform inside
                    // DrawLine, whereas DrawPointsLine transforms each point before the call.
                    data.DrawLine(lines[i], lines[i + 1], (float)paint.LineWidth, color, pointTransform);
                }

                _localRenderList.AddLast(new StreamRenderItem()
                {
                    Type = RenderItemEnum.Data,
                    Data = data
                });
            }
        }

        private Vector2 GetMid(Vector2 a, Vector2 b)
        {
            // Midpoint of a and b, used as the fallback corner when two rails are parallel and do
            // not cross.
            return (a + b).MultiplyScalar(0.5);
        }
        public virtual void DrawCurves(LcPaint paint, IEnumerable<Curve2d> curves, Vector2 offset = null)
        {
            foreach (var v in curves)
            {
                // Each curve is drawn with the same offset, and a null offset draws it in place.
                DrawCurve(paint, v, offset);
            }
        }

        public virtual void DrawCurves(LcPaint paint, IEnumerable<Curve2d> curves, Matrix3 matrix)
        {
            if (matrix != null && !matrix.IsIdentity())
            {
                matrix.GetScaleAndAngle(out var scales, out var angleChange);
                // Unit scales with zero or full-turn rotation mean the matrix only translates. The
                // curves then take the offset path, where arcs and circles keep exact geometry and
                // no per-point matrix multiply is needed.
                if (scales!=null && scales.X == 1 && scales.Y == 1 && (angleChange==0 || angleChange == 2*Math.PI))
                {
                    DrawCurves(paint, curves, matrix.GetTranslateVector());
                    return;
                }
                foreach (var v in curves)
                {
                    // A general matrix goes through the matrix overload, which may resample arcs
                    // into polylines.
                    DrawCurve(paint, v, matrix);
                }
            }
            else
            {
                // A null or identity matrix draws the curves with no offset.
                DrawCurves(paint, curves);
            }
        }

        public virtual void DrawText(LcTextPaint paint, string text, Matrix3 matrix, out List<Box3> charBoxes)
        {
            charBoxes = new List<Box3>();
            DrawText2(paint, text, matrix);
        }

        public virtual void DrawShape(ShapeLineTypeProps shapeLTInfo, double ltScale, Vector2 start,
            Color color, Matrix3 matrix, Vector2 rotateP = null)
        {
            // The line type gives rotation in degrees and its own scale; size is that scale times
            // ltScale, so a scale of 0.5 under ltScale 4 requests size 2.
            var rotation = shapeLTInfo.Rotation.DegreeToRadian();
            var shapeScale = shapeLTInfo.Scale * ltScale;
            var shapeParams = new ShapeParams()
            {
                ShapeFileName = shapeLTInfo.ShapeFileName,
                ShapeName = shapeLTInfo.ShapeName,
                Size = shapeScale,
            };
            var translate = matrix;
            if (rotateP == null)
            {
                // Without an explicit pivot the shape turns about its insertion point.
                rotateP = start;
            }
            if (!rotation.IsEqualZero())
            {
                var ratateMatrix = new Matrix3().MakeRotationAround(rotateP, rotation);
                translate.Multiply(ratateMatrix);
            }
            var off = start.Clone();


            // Each segment needs two scratch points: the thread scratch vector holds the start and
            // the tmpV2 field holds the end.
            var tmpV = ThreadContext.GetCurrThreadContext().Vector2;
            var buiders = new ListEx<StreamRenderData>();

            {
                // The shape returned here is only read, never modified.
                var shapeInfo = ShapeManager.GetShapeNoClone(ref shapeParams);
                for (int s = 0; s < shapeInfo.GeometryInfo.Count; s++)
                {
                    var g = shapeInfo.GeometryInfo[s];
                    // A polyline of n points has n - 1 segments, and each is sized at four
                    // vertices and six indices.
                    int lineCount1 = g.shape.Length - 1;
                    var data = new StreamRenderData(lineCount1 * 4, lineCount1 * 6);
                    for (int j = 0; j < lineCount1; j++)
                    {
                        tmpV.Copy(g.shape[j]);
                        // Shape coordinates are placed at start first and then moved by the
                        // combined rotation and matrix.
                        tmpV.Add(off).ApplyMatrix3(translate);
                        tmpV2.Copy(g.shape[j + 1]);
                        tmpV2.Add(off).ApplyMatrix3(translate);
                        data.DrawLine(tmpV, tmpV2, 1, color.GetHexABGR(), null);
                        data.IsStroke = true;
                    }
                    buiders.Push(data);
                }
            }

            // Several polylines are merged into one StreamRenderData sized to their combined
            // vertex and index counts, so the shape adds a single render item. A lone builder is
            // appended as it is, and no builders append nothing.
            if (buiders.Count>1)
            {
                var vertexCount = buiders.Sum(r => r.UsedVertexCount);
                var indexCount = buiders.Sum(r => r.Indexs.Count);
                var data = new StreamRenderData(vertexCount, indexCount);
                foreach (var r in buiders.ToArray().AsSpan())
                {
                    data.MergeData(r);
                }
                data.IsStroke = buiders[0].IsStroke;
                _localRenderList.AddLast(new StreamRenderItem()
                {
                    Type = RenderItemEnum.Data,
                    Data = data
                });
            }
            else if (buiders.Count==1)
            {
                _localRenderList.AddLast(new StreamRenderItem()
                {
                    Type = RenderItemEnum.Data,
                    Data = buiders[0]
                });
            }
            buiders = null;
           
        }

        public static double[] PackMatrix3ToArr(Matrix3 matrix)
        {
            // Packs the affine part of a 3x3 matrix into six numbers by reading Elements at 0, 3,
            // 6, 1, 4 and 7; the remaining three slots are dropped.
            var vs = matrix.Elements;
            var arr = new double[]
                {vs[0], vs[3], vs[6],
                    vs[1], vs[4], vs[7]
                };
            return arr;
        }

        public static Matrix3 PackMatrix3ToArr(double[] arr, Matrix3 matrix = null)
        {
            // The inverse of the packer: a matrix that is passed in is reset and reused, otherwise
            // a new one is created.
            matrix = matrix?.SetIdentity() ?? new Matrix3();
            var vs = matrix.Elements;

            vs[0] = arr[0];
            vs[1] = arr[3];
            // Slots 2, 5 and 8 are fixed at 0, 0 and 1, so packing and then unpacking gives back
            // the affine part unchanged.
            vs[2] = 0;
            vs[3] = arr[1];
            vs[4] = arr[4];
            vs[5] = 0;
            vs[6] = arr[2];
            vs[7] = arr[5];
            vs[8] = 1;
            return matrix;
        }

        public virtual void DrawText2(LcTextPaint paint, string text, Matrix3 matrix)
        {
            // Lays out text one character at a time along the text's own X axis from Position.
            // Each glyph point is offset first and then mapped by the combined rotation and
            // matrix, and all glyph data is merged into one render item.
            var position = paint.Position ?? Vector2.Zero;
            var rotation = paint.Rotation.DegreeToRadian();
            var oblique = paint.Oblique.DegreeToRadian();
            var widthFactor = paint.WidthFactor;
            var size = paint.Size;
            // The resolved font decides below whether glyphs are stroked or filled.
            var font = FontManager.GetFont(paint.FontName);
            var rotateP = paint.RotateP;

            var textParams = new LcTextParams()
            {
                TextStyleName = paint.FontName,
                TextStyleName2 = paint.FontName2,
                Size = size,
                Oblique = oblique,
                WidthFactor = widthFactor,
                StrokeWidth = paint.StrokeWidth,
            };

            var translate = matrix;

            if (rotateP == null)
            {
                rotateP = position;
            }
            if (!rotation.IsEqualZero())
            {
                var ratateMatrix = new Matrix3().MakeRotationAround(rotateP, rotation);
                // Premultiplying puts matrix on the left of the rotation, so a glyph point is
                // turned about rotateP first and then moved by matrix.
                ratateMatrix.Premultiply(translate);
                translate = ratateMatrix;
            }
            var color = paint.Color.GetHexABGR();
            var off = position.Clone();

            // Scratch for each segment's start; transform holds its end, so the two never share
            // storage.
            var tmpV = ThreadContext.GetCurrThreadContext().Vector2;

            var off2 = 0d;
            var buiders = new ListEx<StreamRenderData>();
            var transform = new Vector2();
            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];
                var code = textParams.Code = c;

                var glyph = TextManager.GetShapeNoClone(ref textParams);
                // A character with no glyph is drawn and advanced as the glyph for 'a'.
                if (glyph == null)
                {
                    textParams.Code = 'a';
                    glyph = TextManager.GetShapeNoClone(ref textParams);
                }

                var info = glyph.GeometryInfo;
                // Characters with code 12288 and plain spaces emit no geometry but still advance
                // the pen below.
                if (code != 12288 && c != ' ')
                {
                    // ShxFont or an unresolved font gives stroke polylines, with each segment
                    // drawn as a one-unit line; other fonts give filled outlines through
                    // DrawTTFShape.
                    if ((font is ShxFont || font == null) && glyph != null)
                    {
                        for (int j = 0; j < info.Count; j++)
                        {
                            var g = info[j];
                            int lineCount1 = g.shape.Length - 1;
                            var data = new StreamRenderData(lineCount1 * 4, lineCount1 * 6);
                            data.ByBlockState = paint.RenderByBlockState;
                            for (int k = 0; k < lineCount1; k++)
                            {
                                tmpV.Copy(g.shape[k]);
                                tmpV.Add(off).ApplyMatrix3(translate);
                                transform.Copy(g.shape[k + 1]);
                                transform.Add(off).ApplyMatrix3(translate);
                                data.DrawLine(tmpV, transform, 1, color, null);
                                data.IsStroke = true;
                            }
                            buiders.Push(data);
                        }
                    }
                    else
                    {
                        var data = new StreamRenderData();
                        data.ByBlockState = paint.RenderByBlockState;
                        data.DrawTTFShape(glyph, (Vector2 v) => tmpV.Copy(v).Add(off).ApplyMatrix3(translate), color);
                        data.IsStroke = false;

                        buiders.Push(data);
                    }
                }

                // The pen moves by the glyph's box width plus WordSpace in text units, before
                // rotation and matrix. A width of 2.5 with WordSpace 0.5 starts the next glyph 3
                // units further along.
                off2 = glyph.NormalBox.Width + paint.WordSpace;
                off.Add(off2, 0);
            }

            // All glyphs merge into one StreamRenderData. IsStroke of the merged data comes from
            // the first glyph alone, and a single glyph's data is appended as it is.
            if (buiders.Count > 1)
            {
                var vertexCount = buiders.Sum(r => r.UsedVertexCount);
                var indexCount = buiders.Sum(r => r.Indexs.Count);
                var data = new StreamRenderData(vertexCount, indexCount);
                data.ByBlockState = paint.RenderByBlockState;

                foreach (var r in buiders.ToArray().AsSpan())
                {
                    data.MergeData(r);
                }
                data.IsStroke = buiders[0].IsStroke;
                _localRenderList.AddLast(new StreamRenderItem()
                {
                    Type = RenderItemEnum.Data,
                    Data = data
                });
            }
            else if (buiders.Count == 1)
            {
                _localRenderList.AddLast(new StreamRenderItem()
                {
                    Type = RenderItemEnum.Data,
                    Data = buiders[0]
                });
            }
            buiders = null;
        }
       
        public virtual void DrawTextShape(LcTextPaint paint, TextShape shape, Matrix3 matrix)
        {
        }

        public virtual void DrawTextShapeWithInclination(LcTextPaint paint, TextShape shape, double oblique, Matrix3 matrix)
        {
            return;
        }

        public virtual void DrawRectPlane(
            LcPaint paint, double x, double y, double width, double height,
            double rotationAngleDegrees = 0, double fontHeight = 0)
        {

        }

        public virtual void DrawBitMap(LcPaint paint, Bitmap bitMap, double translateX, double translateY)
        {
            // Wraps the translation as an in-place point mutator for the Action overload.
            DrawBitMap(paint, bitMap, (p) =>
            {
                p.Add(translateX, translateY);
            });
        }

        public virtual void DrawBitMap(LcPaint paint, Bitmap bitMap, Matrix3 mat)
        {
            // Wraps the matrix as an in-place point mutator for the Action overload.
            DrawBitMap(paint, bitMap, (p) =>
            {
                p.ApplyMatrix3(mat);
            });
        }

        public virtual void DrawBitMap(LcPaint paint, Bitmap bitMap, Action<Vector2> transform)
        {

        }

        public virtual void DrawContainerRef(long containerId, Matrix3 matrix)
        {
        }

        public void DrawContainerRef(long containerId, IRenderObject containerRef, Matrix3 matrix, Matrix3 matrixInvert, ClipRegion clipRegion)
        {
            // Wraps the block's render queue, fetched through DrawBlockCmd and cast to
            // StreamRenderQueue, in a StreamRenderContainerRef; a block without render ranges adds
            // nothing.
            var blkQueue = this.DrawBlockCmd(containerId) as StreamRenderQueue;
            if (blkQueue.RenderRanges.First!=null)
            {
                Box2 clipBox = null;
                // Only a clip that is not opposite becomes a box test. The region's bounding box
                // is mapped into block space with matrixInvert so it can be compared with the
                // block's own bounding boxes.
                if (clipRegion!=null && !clipRegion.IsOpposite)
                {
                    clipBox = clipRegion.Region.ComputeBoundingBox();
                    clipBox = GetTransformBox(clipBox, matrixInvert);
                }

                this.GetContainerRefInfo.Invoke(containerRef,
                    out bool isXref, out bool isRecursive, out long parentContainerId);

                // The queue is rebuilt only when something must change for this reference, namely
                // clipping, by-block colour or opacity, or xref nesting; otherwise it is wrapped
                // as it is.
                if ((clipBox != null || blkQueue.HasByBlockEle)
                    || isXref)
                {
                    //children of xref block should be process when ups generate
                    var stack = new Stack<long>();
                    // The stack holds container ids on the current xref path and is seeded with
                    // this block, so the block cannot include itself.
                    stack.Push(containerId);
                    blkQueue = PostProcessingRenderQueue(stack, containerRef, GetBlockRenderParams(containerRef, null), clipBox, blkQueue);
                }
                var data = new StreamRenderContainerRef() { IsXref = isXref };
                data.RenderQueue = blkQueue;
                // A null or identity matrix is left unset on the wrapper.
                if (matrix != null && !matrix.IsIdentity())
                {
                    data.Matrix = matrix;
                    data.InvertMatrix = matrixInvert;
                }
                data.ClipRegion = clipRegion;

                _localRenderList.AddLast(new StreamRenderItem()
                {
                    Type = RenderItemEnum.ContainerRef,
                    Data = data
                });
            }
        }

        private StreamRenderQueue PostProcessingRenderQueue(
           Stack<long> xrefStack,
           IRenderObject currContainerRef,
            ByBlockRenderParams byBlkParams,
            Box2 clipBox, StreamRenderQueue containerQueue,
            StreamRenderPostProcessProfileContext profileContext = null)
        {
            // Only the outermost call opens the profile; nested calls share its context, and the
            // finally block closes it even on an exception.
            bool profileRoot = profileContext == null;
            if (profileRoot)
            {
                profileContext = StreamRenderProfiler.BeginPostProcess();
            }
            if (profileContext != null)
            {
                profileContext.RecursiveCalls++;
            }

            // Builds a new queue from the ranges of containerQueue. The source queue's ranges are
            // only read, though each kept range's render object is given currContainerRef.
            var queue = new StreamRenderQueue();
            var range = containerQueue.RenderRanges.First;
            try
            {
                while (range != null)
                {
                    if (profileContext != null)
                    {
                        profileContext.RangeVisits++;
                    }

                    var rr = range.Value;
                    // Advanced before any continue, so a skipped range does not stall the loop.
                    range = range.Next;

                    //clip
                    if (clipBox == null || clipBox.IntersectsBox(rr.RenderObj.BoundingBox))
                    {
                        var rl = rr.RenderList.First;
                        if (rl != null)
                        {
                            var rli = rl.Value;
                            var rloi = rr.RenderObj;
                            rloi.ContainerRef = currContainerRef;
                            // A range's kind is judged by its first render item: a container
                            // reference or plain data.
                            if (rli.Type == RenderItemEnum.ContainerRef)
                            {
                                GetContainerRefInfo.Invoke(rloi,
                                    out bool isXref, out bool isRecursive, out long parentContainerId);

                                if (isXref)
                                {
                                    // Skips an xref whose parent is already on the path, or a
                                    // recursive xref below the top level, which stops endless
                                    // nesting; the id pushed here is popped after the nested call.
                                    if (xrefStack.Contains(parentContainerId) || (isRecursive && xrefStack.Count > 0))
                                    {
                                        continue;
                                    }
                                    xrefStack.Push(parentContainerId);
                                }
                                ByBlockRenderParams blockRenderParams = byBlkParams;
                                // Parameters for the nested reference come from that reference
                                // when it uses by-block state, and are null otherwise.
                                blockRenderParams = rloi.ByBlockState == RenderByBlockEnum.None
                                    ? null
                                    : GetBlockRenderParams(rloi, currContainerRef);
                                // Recurses only when clipping or by-block values must reach the
                                // child; the clip box is mapped into the child's space with its
                                // inverse matrix. An empty nested result drops the range.
                                if (clipBox != null || blockRenderParams != null)
                                {
                                    var parentContainerRef = rli.Data as StreamRenderContainerRef;
                                    var outqueue = PostProcessingRenderQueue(xrefStack,
                                        rloi, blockRenderParams, GetTransformBox(clipBox, parentContainerRef.InvertMatrix),
                                        parentContainerRef.RenderQueue, profileContext);
                                    if (outqueue.RenderRanges.First != null)
                                    {
                                        rr = new StreamRenderItemRange();
                                        rr.RenderList = new LightLinkedList<StreamRenderItem>();
                                        rr.RenderObj = rloi;
                                        var lastList = new LightLinkedList<StreamRenderItem>();
                                        var lri = new StreamRenderItem()
                                        {
                                            Type = RenderItemEnum.ContainerRef,
                                            Data = new StreamRenderContainerRef()
                                            {
                                                ClipRegion = parentContainerRef.ClipRegion,
                                                Matrix = parentContainerRef.Matrix,
                                                RenderQueue = outqueue,
                                                IsXref = isXref
                                            },
                                        };
                                        lastList.AddFirst(lri);
                                        rr.RenderList.AddFirst(lastList);
                                        queue.RenderRanges.AddLast(rr);
                                        if (profileContext != null)
                                        {
                                            profileContext.OutputRanges++;
                                        }
                                    }
                                }
                                else
                                {
                                    // Nothing needs to change, so the range is kept as it is.
                                    queue.RenderRanges.AddLast(rr);
                                    if (profileContext != null)
                                    {
                                        profileContext.OutputRanges++;
                                    }
                                }

                                if (isXref)
                                {
                                    xrefStack.Pop();
                                }
                            }
                            else if (rloi.ByBlockState == RenderByBlockEnum.None ||
                                byBlkParams == null)
                            {
                                // Ranges without by-block state, or with no parent values to
                                // apply, are kept unchanged.
                                queue.RenderRanges.AddLast(rr);
                                if (profileContext != null)
                                {
                                    profileContext.OutputRanges++;
                                }
                            }
                            else
                            {
                                var srcList = rr.RenderList;
                                rr = new StreamRenderItemRange();
                                rr.RenderList = new LightLinkedList<StreamRenderItem>();
                                rr.RenderObj = rloi;

                                LightLinkedList<StreamRenderItem> lastList = null;

                                if (rloi.ByBlockState.HasFlag(RenderByBlockEnum.MultiBlockData))
                                {
                                    // Multi-block data is regenerated whole through GetRenderList
                                    // instead of being patched.
                                    lastList = GetRenderList(rloi);
                                    if (profileContext != null)
                                    {
                                        profileContext.RegeneratedRenderListCount++;
                                    }
                                }
                                else
                                {
                                    // Colour and opacity are substituted only when the range asks
                                    // for them and the parent supplies a value.
                                    bool clipColor = ((rloi.ByBlockState & RenderByBlockEnum.ByBlockColor) != 0) && byBlkParams.Color != null;
                                    bool clipOpacity = ((rloi.ByBlockState & RenderByBlockEnum.ByBlockOpacity) != 0) && byBlkParams.Opacity != null;
                                    if ((clipColor || clipOpacity))
                                    {
                                        lastList = new LightLinkedList<StreamRenderItem>();

                                        var blur = rl;
                                        do
                                        {
                                            var bluri = blur.Value;

                                            var bluriData = bluri.Data as StreamRenderData;
                                            if (bluriData != null && ((bluriData.ByBlockState & RenderByBlockEnum.ByBlockColor) != 0 ||
                                                (bluriData.ByBlockState & RenderByBlockEnum.ByBlockOpacity) != 0))
                                            {
                                                // Cloned before filling, so the source queue's data
                                                // keeps its own colour and opacity.
                                                bluriData = bluriData.Clone();
                                                if (profileContext != null)
                                                {
                                                    profileContext.CloneCount++;
                                                }
                                                if ((bluriData.ByBlockState & RenderByBlockEnum.ByBlockColor) != 0)
                                                {
                                                    bluriData.FillColor(byBlkParams.Color.Value);
                                                }
                                                if ((bluriData.ByBlockState & RenderByBlockEnum.ByBlockOpacity) != 0)
                                                {
                                                    bluriData.FillOpacity(byBlkParams.Opacity.Value);
                                                }

                                                bluri = new StreamRenderItem()
                                                {
                                                    Type = bluri.Type,
                                                    Data = bluriData,
                                                };
                                            }
                                            lastList.AddLast(bluri);

                                            blur = blur.Next;
                                        } while (blur != null);
                                    }
                                    else
                                    {
                                        // With nothing to recolour, the original items are linked
                                        // in as they are; they are not copied.
                                        lastList = srcList;
                                    }
                                }

                                // The new range carries the recoloured or regenerated items in
                                // place of the original list.
                                rr.RenderList.AddFirst(lastList);
                                queue.RenderRanges.AddLast(rr);
                                if (profileContext != null)
                                {
                                    profileContext.OutputRanges++;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (profileRoot)
                {
                    StreamRenderProfiler.EndPostProcess(profileContext);
                }
            }

            return queue;
        }

        private Box2 GetTransformBox(Box2 box, Matrix3 matrix)
        {
            // Maps a box through a matrix by transforming all four corners and taking their
            // bounds; a null box or matrix, or an identity matrix, returns the box itself.
            if (matrix == null || matrix.IsIdentity() || box == null)
            {
                return box;
            }
            var minX = box.Min.X;
            var minY = box.Min.Y;
            var maxX = box.Max.X;
            var maxY = box.Max.Y;

            var newBox = new Box2(null, null);

            _tmp2Vector.Set(minX, minY);
            _tmp2Vector.ApplyMatrix3(matrix);
            newBox.ExpandByPoint(_tmp2Vector);

            _tmp2Vector.Set(maxX, maxY);
            _tmp2Vector.ApplyMatrix3(matrix);
            newBox.ExpandByPoint(_tmp2Vector);

            _tmp2Vector.Set(minX, maxY);
            _tmp2Vector.ApplyMatrix3(matrix);
            newBox.ExpandByPoint(_tmp2Vector);

            // All four corners are needed for a rotated box. A box from (0,0) to (2,2) turned 45°
            // spans x from about -1.41 to 1.41, while its min and max corners alone both land at x
            // 0.
            _tmp2Vector.Set(maxX, minY);
            _tmp2Vector.ApplyMatrix3(matrix);
            newBox.ExpandByPoint(_tmp2Vector);

            return newBox;
        }

        public LcCanvas2d Copy(LcCanvas2d canvas)
        {
            // Copies view metrics and callbacks from another canvas; the pending render list,
            // FillRenderQueue and RenderRecord are not copied. Returns this.
            this.Width = canvas.Width;
            this.Height = canvas.Height;
            this.ScrToWcsScale = canvas.ScrToWcsScale;
            this.WcsToScrScale = canvas.WcsToScrScale;
            this.DiagonalLength = canvas.DiagonalLength;
            this.DiagonalLengthWorld = canvas.DiagonalLengthWorld;
            this.BlkRenderFlags = canvas.BlkRenderFlags;
            this.DrawBlockCmd = canvas.DrawBlockCmd;
            this.GetContainerRefInfo = canvas.GetContainerRefInfo;
            this.GetBlockRenderParams = canvas.GetBlockRenderParams;
            this.GetRenderList = canvas.GetRenderList;
            this.GetTextStyle = canvas.GetTextStyle;
            return this;
        }

        public void SetRenderQueues(StreamBufferMesh mesh, Box2 viewBox, params StreamRenderQueue[] renderQueues)
        {
            // Points mesh at the given top-level queues with this canvas's zoom and a copy of
            // viewBox, then restarts it so it rebuilds from them.
            mesh.CanvasZoom = this.WcsToScrScale;
            mesh.ViewBox = viewBox.Clone();
            mesh.TopRenderQueues = renderQueues;
            mesh.Restart();
        }

        public void SetFillRenderQueue(StreamRenderQueue renderQueue)
        {
            this.FillRenderQueue = renderQueue;
        }

        public RenderRecord RenderRecord { get; internal set; } = new RenderRecord();
        /// <summary>
        /// Every draw call appends here. The list is replaced and never cleared, so a committed or
        /// popped list stays intact with its new owner.
        /// </summary>
        internal LightLinkedList<StreamRenderItem> _localRenderList = new LightLinkedList<StreamRenderItem>();

        public void CommitLocalDraw(IRenderObject preRenderObj,IRenderObject renderObj)
        {
            // Hands every item drawn since the last commit or pop to FillRenderQueue under
            // renderObj, then starts an empty list so each item is committed once.
            // SetFillRenderQueue must have been called first.
            this.FillRenderQueue.CommitRenderList(preRenderObj,renderObj, _localRenderList);
            _localRenderList = new LightLinkedList<StreamRenderItem>();
        }

        public LightLinkedList<StreamRenderItem> PopRenderList()
        {
            // Returns the pending items to the caller instead of committing them and leaves an
            // empty list behind.
            var tmp = _localRenderList;
            _localRenderList = new LightLinkedList<StreamRenderItem>();
            return tmp;
        }

        /// <summary>
        /// Per-thread scratch vector. Each transform lambda writes into it and returns it, so every
        /// result must be used or copied before the next transform runs.
        /// </summary>
        private Vector2 tmpV => ThreadContext.GetCurrThreadContext().Vector2;
        /// <summary>
        /// Instance scratch for a second point, kept apart from tmpV.
        /// </summary>
        private Vector2 tmpV2 = new Vector2();
        /// <summary>
        /// Scratch used only by GetTransformBox.
        /// </summary>
        private Vector2 _tmp2Vector = new Vector2();
        public double Width { get; internal set; }
        public double Height { get; internal set; }
        /// <summary>
        /// Screen-space diagonal set by Resize; DiagonalLengthWorld is the same length in world
        /// units.
        /// </summary>
        public double DiagonalLength { get; internal set; }
        public double DiagonalLengthWorld { get; internal set; }
        /// <summary>
        /// ScrToWcsScale turns screen lengths into world lengths and WcsToScrScale the reverse;
        /// WcsToScrScale also sets how finely curves are sampled.
        /// </summary>
        public double ScrToWcsScale { get; internal set; }
        public double WcsToScrScale { get; internal set; }
        public ConcurrentDictionary<long, object> BlkRenderFlags { get; internal set; }

        /// <summary>
        /// Returns the render queue for a block id; DrawContainerRef casts the result to
        /// StreamRenderQueue.
        /// </summary>
        public Func<long, object> DrawBlockCmd;
        /// <summary>
        /// Supplies the by-block colour and opacity of a reference, or null when it has none;
        /// PostProcessingRenderQueue reads its Color and Opacity.
        /// </summary>
        public GetByBlockParams GetBlockRenderParams;
        /// <summary>
        /// Rebuilds a render object's items; it is used for ranges flagged MultiBlockData.
        /// </summary>
        public Func<IRenderObject, LightLinkedList<StreamRenderItem>> GetRenderList;
        /// <summary>
        /// Reports whether a reference is an xref, whether it is recursive and its parent container
        /// id.
        /// </summary>
        public GetContainerRefInfo GetContainerRefInfo;
        public Func<string, TextStyle> GetTextStyle;
        /// <summary>
        /// The queue that CommitLocalDraw feeds, set through SetFillRenderQueue.
        /// </summary>
        internal StreamRenderQueue FillRenderQueue;

        private static Vector2 ZeroOffset = new Vector2();
        private static Matrix3 ZeroTransform = new Matrix3();
        private static Action<Vector2> nullAction = null;
    }
}
