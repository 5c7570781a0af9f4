/*
 * Builds hatch geometry for closed boundaries: dashed pattern lines, solid fill polygons, and
 * clipping of existing pattern lines against a polyline contour. For dashes, the boundary curves
 * are gathered once. Then, for each pattern line, they are mapped by makeMatrix into a frame where
 * that line's hatch strokes run horizontally, makeStartPoints spaces strokes across the mapped
 * extents, a sweep line cuts each stroke at the boundary and splits it into dashes, and the dash
 * endpoints are mapped back by the inverse matrix into Line2d results. Solid fill passes the
 * curves and their boxes to a sweep line set that yields polygons. Inside tests throughout use
 * ray-crossing parity, and the static DebugTimer fields are shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;



namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// AutoCAD Pattern Draw Line
    /// </summary>
    internal class HatchTools
    {
        /// <summary>
        /// Region-builder curve that also carries an ObjectID, returned through the objectId
        /// override, so results built from it can be traced back to a source entity.
        /// </summary>
        public class CmCurve : IRegionBuilder.Curve
        {
            private ObjectID m_ObjectId = new ObjectID();

            /// <summary>
            /// The field initializer's ObjectID is replaced here by the one passed in; setObjectId
            /// can replace it again later.
            /// </summary>
            public CmCurve(ObjectID objectId, Curve2d curve, bool nomalized = false) : base(curve, nomalized)
            {
                m_ObjectId = objectId;
            }

            public void setObjectId(ObjectID objectId)
            {
                m_ObjectId = objectId;
            }

            public override ObjectID objectId()
            {
                return m_ObjectId;
            }
        }



        /// <summary>
        /// Result of the dash hatch evaluators; every path through the methods shown returns
        /// EvalOK.
        /// </summary>
        public enum EvalHatchStatus
        {
            EvalOK,
            EvalTooDensen,
            EvalInvalid
        }

        private CommonTol m_tol = CommonTol.GTol;

        const double max_size = 50000;
        const double max_distance = 100000;
        private static double max_sweep_line = 100000;
        const int max_task_num = 16;

        public static List<Curve2d> debug_boundary_list = new List<Curve2d>();
        public static bool debug_boundary = false;

        /// <summary>
        /// Returns the default-constructed matrix unchanged when the centre of the extents lies
        /// within max_distance of the origin. Otherwise it translates that centre to the origin,
        /// and when the extents' diagonal exceeds max_size it also scales down so the diagonal
        /// becomes max_size. Example: min (200000,0), max (260000,80000) gives centre
        /// (230000,40000) at about 233452 from the origin and a diagonal of 100000, so the matrix
        /// is scaling(0.5) times translation by (-230000,-40000).
        /// </summary>
        public static RegionMatrix2D normalizationMatrix(RegionExtents extents)
        {
            RegionMatrix2D matrix = new RegionMatrix2D();
            RegionPoint2D maxPoint = extents.maxPoint();
            RegionPoint2D minPoint = extents.minPoint();
            // Vector from the origin to the midpoint of the extents, used both for the distance
            // test and as the translation.
            RegionVector2D orgin_delta_vector = (minPoint + (maxPoint - minPoint) * 0.5) - RegionPoint2D.kOrigin();
            if (orgin_delta_vector.length() < max_distance)
            {
                return matrix;
            }
            double scale = 1;
            double del_distance = maxPoint.distanceTo(minPoint);
            if (del_distance > max_size)
            {
                scale = max_size / del_distance;
            }
            var translate_matrix = RegionMatrix2D.translation(-orgin_delta_vector);
            if (scale < 1)
            {
                // Translation is the right-hand factor and scaling the left-hand one, so the scale
                // is taken about the origin after the box has been centred there.
                matrix = RegionMatrix2D.scaling(scale) * translate_matrix;
            }
            else
            {
                matrix = translate_matrix;
            }

            return matrix;
        }

        /// <summary>
        /// Appends a clone of the curve in every case, so the array never shares instances with the
        /// caller. canBePolyline is only ever cleared, for any curve that is not a line, circle or
        /// polyline, so the caller must start it as true and can pass it through many calls to
        /// learn whether the whole edge set qualifies. The return value is always 0.
        /// </summary>
        public static int appendEdgeToArray(Curve2d icGeCurve2d, ref CommonArray<Curve2d> edgeArray, ref bool canBePolyline)
        {
            if (icGeCurve2d is Polyline2d)
            {
                edgeArray.append(icGeCurve2d.Clone());
            }
            else
            {
                edgeArray.append(icGeCurve2d.Clone());
                if (!(icGeCurve2d is Line2d) && !(icGeCurve2d is Circle2d) && !(icGeCurve2d is Polyline2d))
                    canBePolyline = false;
            }
            return 0;
        }

        /// <summary>
        /// Even-odd test: a ray from the point along +X is intersected with the contour, and an odd
        /// number of hits means the point is inside. A ray passing exactly through a vertex or
        /// along an edge is counted however getRayHitPoints reports it.
        /// </summary>
        public static bool isInsideBoundaryLoop(RegionPath contour, RegionPoint2D point)
        {
            bool result = false;
            RegionRay testRay = new RegionRay(point, RegionVector2D.kXAxis());
            CommonArray<double> rayHitPoints = new CommonArray<double>();
            contour.getRayHitPoints(testRay, ref rayHitPoints);
            if (rayHitPoints.Count() % 2 != 0)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Collects the points where the line segment crosses the contour and returns true when
        /// there is at least one. The output list is cleared first, so on false it is empty rather
        /// than holding stale points. A null segment in the contour throws
        /// InvalidOperationException.
        /// </summary>
        public static bool getBoundaryLoopIntersections(RegionPath controur, RegionLineSeg line, ref System.Collections.Generic.List<Vector2> intPoints, CommonTol tol)
        {
            intPoints.Clear();
            RegionDoubleSet paramSet = new RegionDoubleSet(tol.equalReal());

            for (var iterate = controur.First; iterate != null; iterate = iterate.Next)
            {
                RegionSegment segment = iterate.Value;
                if (segment == null)
                {
                    throw new System.InvalidOperationException();
                }

                try
                {
                    // Each intersection is limited to the segment's own start..end interval, so
                    // the curve carrying a segment is not intersected beyond that piece.
                    RegionCurveCurveInt intercals = new RegionCurveCurveInt(segment.geometry(), line,
                        new RegionInterval(segment.start(), segment.end(), 1e-9), null, tol);
                    int num = intercals.numIntPoints();
                    if (num == 0)
                        continue;

                    double param1 = 0, param2 = 0;
                    for (int i = 0; i < num; i++)
                    {
                        intercals.getIntParams(i, ref param1, ref param2);
                        // Hits that isOutOfBound reports as outside the segment, for its first
                        // parameter, are dropped. Only the line's parameter (param2) is kept,
                        // because the output points are evaluated on the line.
                        if(segment.isOutOfBound(ref param1, true)) continue;

                        // Parameters go into a set built with the tolerance's equal-real value
                        // rather than a plain list, so the output follows that set's ordering and
                        // duplicate handling before being turned into points.
                        paramSet.insert(param2);
                    }

                }
                catch(Exception ex)
                {
                    throw;
                }
            }

            CommonArray<double> paramArray = new CommonArray<double>();
            paramSet.getArray(ref paramArray);
            for (var i = 0; i < paramArray.size(); i++)
            {
                intPoints.Add((Vector2)line.evalPoint(paramArray[i]));
            }

            return intPoints.Count() > 0;
        }


        /// <summary>
        /// Maps world coordinates into the pattern line's own frame. It translates by minus the
        /// hatch origin, rotates by minus the hatch angle, divides by the hatch scale, translates
        /// by minus the pattern line's base point, and rotates by minus the line angle. In that
        /// frame hatch strokes are horizontal lines y = const, which is what makeStartPoints and
        /// the sweep code rely on. The inverse of this matrix maps results back.
        /// </summary>
        static RegionMatrix2D makeMatrix(HatchPatternLine line, RegionPoint2D axispoint, double angle, double scale)
        {
            return
                    RegionMatrix2D.rotation(-line.LineAngle) *
                    RegionMatrix2D.translation(new RegionVector2D(-line.BasePoint_X, -line.BasePoint_Y)) *
                    RegionMatrix2D.scaling(1 / scale) *
                    RegionMatrix2D.rotation(-angle) *
                    RegionMatrix2D.translation(new RegionVector2D(-axispoint.x, -axispoint.y));
        }

        /// <summary>
        /// Produces one start point per hatch stroke, spaced by the pattern offset, from the lowest
        /// stroke at or above the extents' minimum y up to, but not including, the maximum y. The
        /// locals are swapped: x carries the y coordinate and y carries the x coordinate. Example:
        /// start (0,0), offset (0.5,2), y range 5..11 gives c = ceil(5/2) = 3, so the points are
        /// (1.5,6), (2,8) and (2.5,10).
        /// </summary>
        static void makeStartPoints(HatchPatternLine line, RegionPoint2D startpoint, RegionExtents extent, List<RegionPoint2D> startPoints)
        {
            // A negative Y offset flips both offset components, so the loop always walks upward in
            // y while keeping the same family of strokes.
            double direct = line.PatternOffset_Y < 0 ? -1 : 1;

            var maxp = extent.maxPointRef();
            var minp = extent.minPointRef();

            double ax = direct * line.PatternOffset_X;
            double ay = direct * line.PatternOffset_Y;

            double x = startpoint.y, y = startpoint.x;
            // Below the range it jumps up by whole offsets with ceiling; otherwise it steps down
            // with floor. Either way it lands on the first stroke of the family that is not below
            // minp.y, while the X shift stays in step with the Y shift.
            if (minp.y > x)
            {
                int c = (int)Math.Ceiling((minp.y - x) / ay);
                x += c * ay;
                y += c * ax;
            }
            else
            {
                int f = (int)Math.Floor((x - minp.y) / ay);
                x -= f * ay;
                y -= f * ax;
            }
            while (x < maxp.y)
            {
                startPoints.Add(new RegionPoint2D(y, x));
                x += ay;
                y += ax;
            }
        }

        /// <summary>
        /// Dash hatch over region paths. Segments are cloned, and their geometries are gathered in
        /// a HashSet, so geometry shared by several segments is transformed only once. Per pattern
        /// line, the geometry is transformed in place into the pattern frame, swept, and then
        /// transformed back, so the next pattern line starts from world coordinates again. Skipping
        /// that inverse step would compound the matrices across pattern lines.
        /// </summary>
        static public void makeDashHatch(List<RegionPath> contours, List<HatchPatternLine> rawpatternlines, RegionPoint2D axispoint, double angle, double scale, ref List<Line2d> rst)
        {
            var outconture = new List<RegionSegment>();
            var outcontureindex = new HashSet<RegionCurve>();
            foreach (RegionPath contour in contours)
            {
                for (var iterate = contour.First; iterate != null; iterate = iterate.Next)
                {
                    var segment = iterate.Value.clone();
                    outconture.Add(segment);
                    outcontureindex.Add(segment.geometry());
                }
            }

            foreach (var patternline in rawpatternlines)
            {
                RegionExtents extents = new RegionExtents();
                var rst1 = new List<RegionPoint2D>();
                var rst2 = new List<RegionPoint2D>();
                // One box per geometry, in the pattern frame, lets the sweep line skip boundary
                // pieces whose box it does not reach.
                var extstoMark = new List<RegionExtents>();
                RegionMatrix2D matrix = makeMatrix(patternline, axispoint, angle, scale);
                foreach (var seg in outcontureindex)
                {
                    RegionExtents box = new RegionExtents(seg.getOrthoExtents());
                    seg.transformBy(matrix);
                    // The box is taken in world coordinates before transforming and then
                    // transformed itself, giving a box around the mapped box rather than an exact
                    // fit of the mapped curve.
                    box.transformBy(matrix);
                    extents.unitedWith(box);
                    RegionExtents mark_ext = new RegionExtents();
                    mark_ext.unitedWith(box);
                    extstoMark.Add(mark_ext);
                }

                List<RegionPoint2D> startPoints = new List<RegionPoint2D>();
                double step = patternline.PatternLineLength();
                // Start points are generated from the pattern-frame origin, because makeMatrix has
                // already moved the base point and hatch origin there.
                makeStartPoints(patternline, new RegionPoint2D(0.0, 0.0), extents, startPoints);
                Console.WriteLine("new method");
                foreach (RegionPoint2D start in startPoints)
                {
                    var hatchline = new HatchSweepLine(start);
                    if (hatchline.IntersectionsWithExt(outconture, extstoMark))
                    {
                        // rst1 and rst2 receive matching dash start and end points at the same
                        // index; step is the pattern line's full dash cycle length, and 1e-1f is
                        // passed as the dash tolerance.
                        hatchline.EvaluateDashes(patternline.Dashes, step, 1e-1f, ref rst1, ref rst2);
                    }
                }

                RegionMatrix2D inverse_matrix = matrix.inverse();
                foreach (RegionCurve seg in outcontureindex)
                {
                    seg.transformBy(inverse_matrix);
                }
                for (int i = 0; i < rst1.Count; i++)
                {
                    // Dash endpoints are mapped back to world space individually and paired into
                    // Line2d by index, which relies on rst1 and rst2 having equal counts.
                    rst1[i].transformBy(inverse_matrix);
                    rst2[i].transformBy(inverse_matrix);
                    rst.Add(new Line2d((Vector2)rst1[i], (Vector2)rst2[i]));
                }
            }
        }

        /// <summary>
        /// Dash hatch over boundary loops. Null entries are skipped, and the HashSet keeps each
        /// curve instance once even if it appears in several loops. Each pattern line converts the
        /// curves afresh with GeoToRegion.curve and transforms those copies, so, unlike the path
        /// overload, the source curves are never changed and need no inverse pass. Results are
        /// appended to rst and are never cleared here.
        /// </summary>
        public static EvalHatchStatus makeDashHatch(BoundaryLoops boundaryloops, List<HatchPatternLine> rawpatternlines, RegionPoint2D axispoint, double angle, double scale, 
            ref List<Curve2d> rst)
        {
            var outboundaryIndex = new HashSet<Curve2d>();
            int numloops = boundaryloops.numLoops();
            CommonArray<Curve2d> iterateLoop;
            for (int i = 0; i < numloops; i++)
            {
                boundaryloops.getLoopAt(i, out iterateLoop);
                for (var iterate = iterateLoop.First; iterate != null; iterate = iterate.Next)
                {
                    if (iterate.Value == null)
                    {
                        continue;
                    }
                    outboundaryIndex.Add(iterate.Value);
                }
            }

            foreach (var patternline in rawpatternlines)
            {
                RegionExtents extents = new RegionExtents();
                var rst1 = new List<RegionPoint2D>();
                var rst2 = new List<RegionPoint2D>();
                var boundaries = new List<RegionCurve>();
                var boundarystoMark = new List<RegionExtents>();
                RegionMatrix2D matrix = makeMatrix(patternline, axispoint, angle, scale);
                foreach (var seg in outboundaryIndex)
                {
                    RegionCurve curve = GeoToRegion.curve(seg);
                    RegionExtents box = new RegionExtents(curve.getOrthoExtents());
                    curve.transformBy(matrix);
                    box.transformBy(matrix);
                    boundaries.Add(curve);
                    extents.unitedWith(box);
                    RegionExtents mark_ext = new RegionExtents();
                    mark_ext.unitedWith(box);
                    boundarystoMark.Add(mark_ext);
                }


                // step1 to step3 time start-point generation, sweeping, and back-transformation.
                // The timers are static, so their totals accumulate across calls and pattern
                // lines.
                step1.Start();
                List<RegionPoint2D> startPoints = new List<RegionPoint2D>();
                double step = patternline.PatternLineLength();
                makeStartPoints(patternline, new RegionPoint2D(0.0, 0.0), extents, startPoints);
                step1.Stop();

                step2.Start();
                foreach (RegionPoint2D start in startPoints)
                {
                    var hatchline = new HatchSweepLine(start);
                    if (hatchline.IntersectionsWithExt(boundaries, boundarystoMark))
                    {
                        hatchline.EvaluateDashes(patternline.Dashes, step, 1e-1f, ref rst1, ref rst2);
                    }
                }
                step2.Stop();

                step3.Start();
                RegionMatrix2D inverse_matrix = matrix.inverse();
                for (int i = 0; i < rst1.Count; i++)
                {
                    rst1[i].transformBy(inverse_matrix);
                    rst2[i].transformBy(inverse_matrix);
                    rst.Add(new Line2d((Vector2)rst1[i], (Vector2)rst2[i]));
                }
                step3.Stop();
            }

            return EvalHatchStatus.EvalOK;
        }


        /// <summary>
        /// Same result shape as makeDashHatch, but intersections come from a batch sweep-line
        /// engine instead of intersecting each stroke separately. Boundaries are flattened to
        /// straight segments, every stroke is registered as a candidate, and one Process call
        /// computes all crossings. Strokes with no crossings are skipped before dashes are
        /// evaluated.
        /// </summary>
        public static EvalHatchStatus makeDashHatchWithEng(BoundaryLoops boundaryloops, List<HatchPatternLine> rawpatternlines, RegionPoint2D axispoint, double angle, double scale,
            ref List<Curve2d> rst)
        {
            var outboundaryIndex = new HashSet<Curve2d>();
            int numloops = boundaryloops.numLoops();
            CommonArray<Curve2d> iterateLoop;
            for (int i = 0; i < numloops; i++)
            {
                boundaryloops.getLoopAt(i, out iterateLoop);
                for (var iterate = iterateLoop.First; iterate != null; iterate = iterate.Next)
                {
                    if (iterate.Value == null)
                    {
                        continue;
                    }
                    outboundaryIndex.Add(iterate.Value);
                }
            }

            for (int lineIndex = 0; lineIndex < rawpatternlines.Count; lineIndex++)
            {
                // The pattern index is passed to the engine along with each stroke index, to tag
                // every candidate stroke with the pattern line it belongs to.
                int patternIndex = lineIndex;
                var patternline = rawpatternlines[patternIndex];
                RegionExtents extents = new RegionExtents();
                var rst1 = new List<RegionPoint2D>();
                var rst2 = new List<RegionPoint2D>();
                var boundaries = new List<RegionCurve>();
                var boundarystoMark = new List<RegionExtents>();

                RegionMatrix2D matrix = makeMatrix(patternline, axispoint, angle, scale);
                foreach (var seg in outboundaryIndex)
                {
                    RegionCurve curve = GeoToRegion.curve(seg);
                    RegionExtents box = new RegionExtents(curve.getOrthoExtents());
                    curve.transformBy(matrix);
                    box.transformBy(matrix);
                    boundaries.Add(curve);
                    extents.unitedWith(box);
                    RegionExtents mark_ext = new RegionExtents();
                    mark_ext.unitedWith(box);
                    boundarystoMark.Add(mark_ext);
                }


                step1.Start();
                List<RegionPoint2D> startPoints = new List<RegionPoint2D>();
                double step = patternline.PatternLineLength();
                makeStartPoints(patternline, new RegionPoint2D(0.0, 0.0), extents, startPoints);
                step1.Stop();

                step2.Start();
                eng_step1.Start();
                // A new engine is created for each pattern line, so boundaries and candidates from
                // one pattern line never mix with another.
                HatchSweepLineEngineSimple engine = new HatchSweepLineEngineSimple();

                CommonArray<RegionPoint2D> sampPoints = new CommonArray<RegionPoint2D>();;
                foreach (RegionCurve bc in boundaries)
                {
                    // The sample buffer is reused for each curve, so it must be cleared first or
                    // earlier points would join this curve's chain.
                    sampPoints.clear();
                    if (bc.isKindOf(RegionEntity.Type.kLinearEnt))
                    {
                        // Linear curves need only their two end samples. Polylines are sampled
                        // over their full parameter range with a 1e-9 tolerance. Other curves are
                        // sampled with a count of 10, so a curved boundary is seen as chords, and
                        // dash ends on it fall on those chords.
                        bc.getSamplePoints(2, ref sampPoints);
                    }
                    else if (bc.isKindOf(RegionEntity.Type.kPolyline))
                    {
                        RegionPolyline poly = bc as RegionPolyline;
                        poly.getSamplePoints(poly.startParam(), poly.endParam(), 1e-9, ref sampPoints);
                    }
                    else
                    {
                        bc.getSamplePoints(10, ref sampPoints);
                    }

                    // Consecutive samples form the boundary segments; a curve giving fewer than
                    // two samples adds nothing.
                    for (int i = 1; i < sampPoints.Count; i++)
                    {
                        RegionPoint2D start = sampPoints[i - 1], end = sampPoints[i];
                        engine.AddBoundarySegmen(start.x, start.y, end.x, end.y);
                    }
                }

                eng_step1.Stop();

                eng_step2.Start();
                for (int i = 0; i < startPoints.Count(); i++)
                {
                    var start = startPoints[i];
                    // Only the stroke's y is given, because in the pattern frame every stroke is
                    // horizontal. The index i links the engine's answers back to startPoints[i].
                    engine.AddStrokeCandidate(start.y, i, lineIndex);
                }

                eng_step2.Stop();

                eng_step3.Start();
                engine.Process();
                eng_step3.Stop();


                eng_step4.Start();
                for (int i = 0; i < startPoints.Count(); i++)
                {
                    if (engine.IntersectionNum(i) == 0) continue;

                    var hatchline = new HatchSweepLine(startPoints[i]);
                    // The engine writes the crossings straight into the sweep line's intersection
                    // list, replacing the per-stroke intersection call used by the other
                    // overloads.
                    engine.FillIntersection(i, ref hatchline.m_IntPoints);
                    hatchline.EvaluateDashes(patternline.Dashes, step, 1e-1f, ref rst1, ref rst2);
                }

                eng_step4.Stop();

                step2.Stop();

                step3.Start();
                RegionMatrix2D inverse_matrix = matrix.inverse();
                for (int i = 0; i < rst1.Count; i++)
                {
                    rst1[i].transformBy(inverse_matrix);
                    rst2[i].transformBy(inverse_matrix);
                    rst.Add(new Line2d((Vector2)rst1[i], (Vector2)rst2[i]));
                }
                step3.Stop();
            }

            return EvalHatchStatus.EvalOK;
        }



        /// <summary>
        /// Shared static timers: step1 to step3 time the dash stages, eng_step1 to eng_step4 time
        /// the engine stages nested inside step2, and step4 and step5 time the solid fill.
        /// </summary>
        public static DebugTimer step1 = new DebugTimer("makeDashHatch step1");
        public static DebugTimer step2 = new DebugTimer("makeDashHatch step2");
        public static DebugTimer step3 = new DebugTimer("makeDashHatch step3");

        public static DebugTimer eng_step1 = new DebugTimer("sweepline engine step1");
        public static DebugTimer eng_step2 = new DebugTimer("sweepline engine step2");
        public static DebugTimer eng_step3 = new DebugTimer("sweepline engine step3");
        public static DebugTimer eng_step4 = new DebugTimer("sweepline engine step4");

        public static DebugTimer step4 = new DebugTimer("makeSolidHatch step1");
        public static DebugTimer step5 = new DebugTimer("makeSolidHatch step2");

        /// <summary>
        /// Solid fill: unique non-null loop curves are converted to region curves with their world
        /// boxes, the sweep-line set turns them into fill polygons, and each polygon's points
        /// become a Polygon2d appended to rst. When there are no curves, rst is left untouched.
        /// </summary>
        public static void makeSolidHatch(BoundaryLoops boundaryloops, ref List<Curve2d> rst)
        {
            var outboundaryIndex = new HashSet<Curve2d>();
            int numloops = boundaryloops.numLoops();
            CommonArray<Curve2d> iterateLoop;
            for (int i = 0; i < numloops; i++)
            {
                boundaryloops.getLoopAt(i, out iterateLoop);
                for (var iterate = iterateLoop.First; iterate != null; iterate = iterate.Next)
                {
                    if (iterate.Value == null) continue;
                    outboundaryIndex.Add(iterate.Value);
                }
            }

            var curves = new List<RegionCurve>();
            var boxs = new List<RegionExtents>();
            var extents = new RegionExtents();
            foreach (var prim in outboundaryIndex)
            {
                var curve = GeoToRegion.curve(prim);
                var box = new RegionExtents(curve.getOrthoExtents());
                boxs.Add(box);
                extents.unitedWith(box);
                curves.Add(curve);
            }

            // The overall extents are grown by 0.1 on each side after the union.
            extents.swell(1e-1);

            if (curves.Count > 0)
            {
                step4.Start();
                // 1e-6 is the tolerance given to the sweep-line set; the boxes list matches curves
                // by index, as both are filled in the same loop.
                var sweepline_set = new SweepLineSet(1e-6);
                HatchSweepLine.EvaluateSolidHatchByEng(curves, boxs, ref sweepline_set);
                step4.Stop();
                step5.Start();
                if (sweepline_set.Count > 0)
                {
                    var intersectPoints = new List<List<Vector2>>();
                    // Each inner point list becomes one polygon, so the number of results equals
                    // the number of point lists produced.
                    sweepline_set.EvaluatePolygons(ref intersectPoints);
                    foreach (var polygonPoints in intersectPoints)
                    {
                        Polygon2d polygon2d = new Polygon2d();
                        polygon2d.Points = polygonPoints.ToArray();
                        rst.Add(polygon2d);
                    }
                }
                step5.Stop();
            }
        }

        /// <summary>
        /// 计算填充样式线在轮廓线内的图素
        /// </summary>
        /// <param name="patterns">填充样式线</param>
        /// <param name="contour">轮廓线</param>
        /// <param name="invert">为true时取轮廓线外的图素</param>
        /// <returns></returns>
        public static List<Line2d> Clip(List<Line2d> patterns, Curve2d contour, bool invert = false)
        {
            // all holds the pieces of each line split at its contour crossings, clip holds the
            // whole lines to drop, and final starts with every input line and gains the pieces
            // that pass the midpoint test. When the contour is not a Polyline2d, only the first
            // step runs, so the input lines come back unchanged.
            List<Line2d> all = new List<Line2d>() { };
            List<Line2d> clip = new List<Line2d>() { };
            List<Line2d> final = new List<Line2d>() { };
            for (int i = 0; i < patterns.Count; i++)
            {
                Line2d line = patterns.ElementAt(i);
                final.Add(line);
                Vector2 p0 = line.Start;
                Vector2 p1 = line.End;
                List<Vector2> crossPs = new List<Vector2>() { };
                List<Vector2> allPs = new List<Vector2>() { };
                bool isInside = false;
                if (contour is Polyline2d)
                {
                    var con = contour as Polyline2d;
                    if (con.IsClosed)
                    {
                        // Crossings are searched only on a closed polyline; on an open one crossPs
                        // stays empty and the line is judged only by its endpoints.
                        crossPs = GetCrossPolyline(line, con.Curve2ds);
                    }
                    isInside = LineIsInPolyContour(line.Start, line.End, con.Curve2ds);
                    // A line that crosses the contour is always dropped as a whole, because its
                    // kept pieces are added separately below. A line without crossings is dropped
                    // when it falls on the discarded side, that is, when both endpoints are not
                    // inside and invert is false, or both endpoints are inside and invert is true.
                    if (crossPs.Count > 0)
                    {
                        clip.Add(line);
                    }
                    else if ((!invert && !isInside) || (invert && isInside))
                    {
                        clip.Add(line);
                    }
                    allPs.Add(p0);
                    if (crossPs.Count == 1)
                    {
                        allPs.Add(crossPs.ElementAt(0));
                    }
                    else if (crossPs.Count > 1)
                    {
                        // Orders the crossings by distance from the line start: each pass takes
                        // the remaining point nearest p0 and removes it. Example: start (0,0), end
                        // (10,0), crossings (5,0), (2,0), (8,0) give points (0,0), (2,0), (5,0),
                        // (8,0), (10,0) and four pieces.
                        var p_pre = p0;
                        Vector2 p_last = null;
                        while (true)
                        {
                            //求距离线的起点最近的点
                            var isSame = true;
                            var len_min = double.MaxValue;
                            Vector2 p_near = null;
                            for (int j = 0; j < crossPs.Count(); j++)
                            {
                                var _p_near = crossPs.ElementAt(j);
                                double len = 0;
                                if (line != null)
                                {
                                    len = p_pre.DistanceTo(_p_near);
                                }
                                if (len < len_min)
                                {
                                    len_min = len;
                                    isSame = false;
                                    p_near = _p_near;
                                }

                            }
                            if (!isSame && p_near != null)
                            {
                                // A crossing within 1e-10 of the previously added one is skipped,
                                // which drops the duplicates GetCrossPolyline returns where two
                                // contour curves meet at a shared vertex.
                                if (p_last == null || p_last.DistanceTo(p_near) > 1e-10)
                                {
                                    allPs.Add(p_near);
                                    p_last = p_near;
                                }
                                crossPs.Remove(p_near);
                                p_near = null;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    allPs.Add(p1);
                    // Consecutive points become pieces: one crossing gives two pieces, and no
                    // crossings gives the whole line as a single piece.
                    for (int j = 1; j < allPs.Count(); j++)
                    {
                        var arrayPStart = allPs.ElementAt(j - 1);
                        var arrayPEnd = allPs.ElementAt(j);
                        if (line != null)
                        {
                            all.Add(new Line2d(arrayPStart, arrayPEnd));
                        }
                    }
                }
            }
            for (int i = 0; i < all.Count(); i++)
            {
                Line2d one = all.ElementAt(i);
                Vector2 p = null;
                var line = one;
                // The piece's midpoint decides its side, since a piece between two consecutive
                // crossings lies wholly on one side of the contour.
                p = (line.Start + line.End) * 0.5;
                if (p != null)
                {
                    bool isIn = false;
                    if (contour is Polyline2d)
                    {
                        var con = contour as Polyline2d;
                        // On an open polyline isIn stays false, so no piece counts as inside and
                        // only invert keeps pieces.
                        if (con.IsClosed)
                        {
                            isIn = PointIsInPolyContour(p, con.Curve2ds);
                        }

                        if ((!invert && isIn) || (invert && !isIn))
                        {
                            final.Add(one);
                        }
                    }
                }
            }

            if (clip.Count > 0)
            {
                for (int i = 0; i < clip.Count(); i++)
                {
                    // Each dropped line is removed from final by List.Remove, which removes the
                    // first equal entry.
                    final.Remove(clip[i]);
                }
            }
            return final;
        }
        /// <summary>
        /// 线段是否在封闭的多段线轮廓内，两个顶点都在轮廓内时返回true
        /// </summary>
        /// <param name="start">线的一个顶点</param>
        /// <param name="end">线的另一个顶点</param>
        /// <param name="con">轮廓(多段线)</param>
        /// <returns></returns>
        public static bool LineIsInPolyContour(Vector2 start, Vector2 end, List<Curve2d> con)
        {
            // Both endpoints are tested separately, so a line with both ends inside still counts
            // as inside even if it leaves and re-enters a concave contour between them.
            var d1 = PointIsInPolyContour(start, con);
            var d2 = PointIsInPolyContour(end, con);
            if (d1 && d2)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 点是否在闭合的多边形内，有两个返回false,无任一交点返回显然为false
        /// </summary>
        /// <param name="p"></param>
        /// <param name="con"></param>
        /// <returns></returns>
        public static bool PointIsInPolyContour(Vector2 p, List<Curve2d> con)
        {
            // Quick rejection: a box grown around points taken from every contour curve with
            // GetPoints(1); a point outside it cannot be inside.
            var box = new Box2(null, null);
            var box_ext = box.ExpandByPoints(con.SelectMany(n => n.GetPoints(1)).ToArray());
            if (!box_ext.ContainsPoint(p))
            {
                return false;
            }
            // Even-odd ray test. Null intersection lists and null points are skipped, so the
            // parity depends only on the non-null hits that Intersect2d.RayWithCurve returns.
            var ray = new Ray2d(p, null);
            var cross = new List<Vector2>() { };
            foreach (var curve in con)
            {
                List<Vector2> clip = Intersect2d.RayWithCurve(ray, curve);
                if (clip != null)
                {
                    foreach (var intersect in clip)
                    {
                        if (intersect != null)
                        {
                            cross.Add(intersect);
                        }
                    }
                }
            }
            // An odd count of hits means inside; an even count, including zero, means outside.
            if (cross.Count > 0)
            {
                if (cross.Count % 2 != 0)
                {
                    return true;
                }
                else return false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 某任意线与多段线轮廓的交点
        /// </summary>
        /// <param name="line">直线</param>
        /// <param name="con">多边形多层线</param>
        /// <returns></returns>
        public static List<Vector2> GetCrossPolyline(Line2d line, List<Curve2d> con)
        {
            // Concatenates the line's intersections with each contour curve in curve order,
            // without sorting or merging duplicates. Clip sorts the points by distance and drops
            // near-equal consecutive ones.
            var cross = new List<Vector2>() { };
            foreach (var curve in con)
            {
                var clip = new List<Vector2>() { };
                clip = Intersect2d.LineWithCurve(line, curve);
                if (clip != null)
                {
                    foreach (var intersect in clip)
                    {
                        if (intersect != null)
                        {
                            cross.Add(intersect);
                        }
                    }
                }
            }
            return cross;
        }

    }
}
