/*
 * Static entry points that turn a rectangle, boundary loops, a picked point or source curves into
 * hatch boundary loops and pattern line segments. Source curves are wrapped as HatchTools.CmCurve
 * items and given to a region builder from RegionBuilderFactory. Its outer and inner regions are
 * read back as curve loops tagged with DbHatch.HatchLoopType flags. Pattern lines or a solid fill
 * are then made by HatchTools. The picked-point path first maps all geometry through a
 * normalization matrix built from the UCS range and maps result curves back with the inverse. The
 * file also holds small geometry helpers for arcs, ellipse parameters, angles, point equality and
 * parallel lines.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    public class HatchToolsApi
    {
        /// <summary>
        /// Writes into the shared CommonGlobal.pixelDensity, so the value stays in effect for every
        /// later caller in the process.
        /// </summary>
        public static void set_pixel_density(double x, double y)
        {
             CommonGlobal.pixelDensity.X = x;
             CommonGlobal.pixelDensity.Y = y;
        }
        public static void debug_boundary(bool s)
        {
             HatchTools.debug_boundary = s;
        }
        public static List<Curve2d> debug_boundary_list()
        {
            return HatchTools.debug_boundary_list;
        }
        /// <summary>
        /// The four edges run top, right, bottom, then left, so they join end to start into one
        /// closed loop around the box. rst is cleared first, so results never pile up across calls.
        /// </summary>
        public static void evalHatchInBox(List<HatchPatternLine> LineDefinitions, Box2 bound, Vector2 axis, double globalangle, double scale, ref List<Curve2d> rst)
        {
            rst.Clear();
            BoundaryLoops loops = new BoundaryLoops();
            var edgeconnect = new CommonArray<Curve2d>();

            edgeconnect.AddLast(new Line2d(bound.LeftTop, bound.RightTop));
            edgeconnect.AddLast(new Line2d(bound.RightTop, bound.RightBottom));
            edgeconnect.AddLast(new Line2d(bound.RightBottom, bound.LeftBottom));
            edgeconnect.AddLast(new Line2d(bound.LeftBottom, bound.LeftTop));
            loops.appendLoop(edgeconnect);

            // A too-dense result leaves rst empty; unlike evalHatch, there is no fall back to a
            // solid fill here.
            if (HatchTools.makeDashHatchWithEng(loops, LineDefinitions, axis, globalangle, scale, ref rst) == HatchTools.EvalHatchStatus.EvalTooDensen)
            {
                rst.Clear();
            }
        }

        //use in selecte entity and select point in entity
        public static void evalHatch(BoundaryLoops boundarloops, List<HatchPatternLine> LineDefinitions, Vector2 axis, double globalangle, double scale, ref bool solidhatch, ref List<Curve2d> rst)
        {
            // Creates a RegionBuilder object first when ObjectAnyway reports none exists.
            bool builderflag = false;
            if (RegionBuilder.ObjectAnyway() == null)
            {
                builderflag = true;
                RegionBuilder.createObjectEnt();
            }

            // solidhatch works both ways: if the caller asks for a pattern and HatchTools answers
            // EvalTooDensen, it is set to true. The block below then replaces the partial lines
            // with a solid fill, and the caller sees true on return.
            if (!solidhatch)
            {
                rst.Clear();
                if (HatchTools.makeDashHatchWithEng(boundarloops, LineDefinitions, axis, globalangle, scale, ref rst) == HatchTools.EvalHatchStatus.EvalTooDensen)
                {
                    solidhatch = true;
                }
            }
            if (solidhatch)
            {
                rst.Clear();
                HatchTools.makeSolidHatch(boundarloops, ref rst);
            }
        }

        /// <summary>
        /// Runs the region builder for a picked point after mapping curves, pick point and range
        /// into normalized coordinates. normalM receives a copy of the matrix used, so the caller
        /// can map results back. The returned builder must be released with DeleteThis by the
        /// caller.
        /// </summary>
        private static IRegionBuilder computeRegionFromPoint(System.Collections.Generic.LinkedList<LcObjectWrapper> sourceObjectsId,
          Box2 ucsRange, Point2d ucsPickPoint2d, ref RegionMatrix2D normalM,
          bool hpIslandDetectionMode = true, int hpIslandDetection = 1)
        {
            // Create a copy of the two arguments that need to be modified.
            Point2d ucsPickPoint = new Point2d();
            ucsPickPoint.XY = ucsPickPoint2d.XY.Clone();
            // An identity matrix means the range needs no normalization, and every transform below
            // is skipped.
            RegionMatrix2D normM = HatchTools.normalizationMatrix(new RegionExtents(ucsRange));
            Boolean isTranslated = !normM.isIdentity();
            normalM = new RegionMatrix2D(normM);

            IRegionBuilder.CurvePtrList curveArray = new IRegionBuilder.CurvePtrList();
            // The source curves are put through the same matrix here, so the pick point and range
            // must be moved too before computeRegions, or they would sit in a different coordinate
            // space.
            fillCurveArray(sourceObjectsId, normM, ref curveArray, new RegionExtents(ucsRange));

            // Normalize pick point and ucs-extents
            IRegionBuilder.IslandDetection detectionMode;
            if (isTranslated)
            {
                RegionPoint2D normalizedPoint = new RegionPoint2D(ucsPickPoint);
                ucsPickPoint.XY = normalizedPoint.transformBy(normM);
                RegionExtents R = new RegionExtents(ucsRange);
                ucsRange = R.transformBy(normM);
            }

            IRegionBuilder pRegion = RegionBuilderFactory.createObject();
            // The integer is cast straight to the IslandDetection enum. When hpIslandDetectionMode
            // is false, kIgnore overrides whatever value was given.
            detectionMode = (IRegionBuilder.IslandDetection)hpIslandDetection;
            if (!hpIslandDetectionMode)
            {
                detectionMode = IRegionBuilder.IslandDetection.kIgnore;
            }
            pRegion.computeRegions(curveArray, ucsPickPoint, detectionMode, ucsRange, normM);
            return pRegion;
        }

        // source: entity, source area or source boundary
        // boundary type: entity and source boundary only
        // object type: source boundary only
        public static int computeHatchBoundaryFromPoint(System.Collections.Generic.LinkedList<LcObjectWrapper> sourceObjectsId,
                    Box2 ucsRange, Point2d ucsPickPoint2d, ref BoundaryLoops boundarloops,
                    bool hpIslandDetectionMode = true, int hpIslandDetection = 1)
        {
            // Appends one loop per boundary of the first outer region to boundarloops without
            // clearing it. It returns that boundary count, or 0 when no region or no boundary was
            // found.
            RegionMatrix2D normM = new RegionMatrix2D();
            IRegionBuilder pRegion = computeRegionFromPoint(sourceObjectsId, ucsRange, ucsPickPoint2d, ref normM, hpIslandDetectionMode, hpIslandDetection);
            bool bTranslated = !normM.isIdentity();
            // The inverse is transposed the same way fillCurveArray transposes the forward matrix
            // before TransformBy, so result curves go back to the caller's coordinates.
            Matrix3 invM = new Matrix3();
            if (bTranslated)
            {
                invM = normM.inverse().AsMatrix3();
                invM.Transpose();
            }
            // With detection switched off, the level is forced to 1, which keeps the inner-region
            // branch below (it needs 0) from running.
            if (!hpIslandDetectionMode) hpIslandDetection = 1;

            int numOfOuter = pRegion.numOfOuterRegions();

            // Only outer region 0 is turned into loops. A failed cast or an empty result releases
            // the builder and returns 0.
            RegionRegion pRegionRegion = pRegion.getOuterRegion(0) as RegionRegion;
            if (pRegionRegion == null)
            {
                pRegion.DeleteThis();
                return 0;
            }

            int numOfLoop = pRegionRegion.numOfBoundaries();
            int numOfInnerLoop = pRegionRegion.numOfInnerBoundaries();
            int numOfInnerRegion = pRegionRegion.numOfInnerRegions();
            if (numOfLoop == 0)
            {
                pRegion.DeleteThis();
                return 0;
            }
            // Diagnostic counts written to the console.
            System.Console.WriteLine("--numOfBoundaries: " + numOfLoop.ToString());
            System.Console.WriteLine("--numOfInnerBoundaries: " + numOfInnerLoop.ToString());
            System.Console.WriteLine("--numOfInnerRegions: " + numOfInnerRegion.ToString());
            CommonArray<IRegionBuilder.Segment> loopSegList = new CommonArray<IRegionBuilder.Segment>();
            CommonArray<RegionPath> loops = new CommonArray<RegionPath>();

            for (int j = 0; j < numOfLoop; j++)
            {
                // The same segment list is refilled for each boundary through the ref argument.
                pRegionRegion.getBoundary(j, ref loopSegList);
                loops.AddLast(pRegionRegion.getBoundary(j));
                int numOfSegment = loopSegList.size();

                bool canBePolyLine = true;
                CommonArray<Curve2d> curve2dList = new CommonArray<Curve2d>();
                for (int i = 0; i < numOfSegment; i++)
                {
                    IRegionBuilder.Segment loopSeg = loopSegList.at(i);
                    IRegionBuilder.Curve loopCurve = loopSeg.curve();
                    Curve2d pGeCurve = loopSeg.asGeCurve();
                    // Each segment is mapped back out of normalized space before it is appended.
                    if (bTranslated) pGeCurve.TransformBy(invM);
                    HatchTools.appendEdgeToArray(pGeCurve, ref curve2dList, ref canBePolyLine);
                };
                // The first boundary is tagged kExternal and later ones kOutermost. kPolyline is
                // added only if appendEdgeToArray left canBePolyLine true for every segment, and
                // kDerived is always set.
                DbHatch.HatchLoopType type;
                if (j == 0)
                {
                    type = canBePolyLine ? (DbHatch.HatchLoopType.kExternal | DbHatch.HatchLoopType.kPolyline | DbHatch.HatchLoopType.kDerived) : (DbHatch.HatchLoopType.kExternal | DbHatch.HatchLoopType.kDerived);
                }
                else
                {
                    type = canBePolyLine ? (DbHatch.HatchLoopType.kPolyline | DbHatch.HatchLoopType.kDerived | DbHatch.HatchLoopType.kOutermost) : (DbHatch.HatchLoopType.kDerived | DbHatch.HatchLoopType.kOutermost);
                }
                boundarloops.appendLoop(curve2dList, (int)type);
                // This check sits inside the loop over boundaries and passes only on the last
                // boundary, so inner regions are appended once, after all outer boundaries.
                if (j == numOfLoop - 1 && hpIslandDetection == 0 && pRegionRegion.numOfInnerRegions() > 0)
                {
                    // The already inverted matrix is passed, and appendInnerRegion only transposes
                    // it.
                    appendInnerRegion(pRegionRegion, ref boundarloops, ref loops, normM.inverse());
                }
            }
            // The returned count covers only the outer region's boundaries, not any inner loops
            // appended above.
            pRegion.DeleteThis();
            return numOfLoop;
        }

        /// <summary>
        /// Appends every boundary of every direct inner region of pRegion as a loop tagged
        /// kDerived, plus kPolyline when all its edges allow it. Unlike the outer loops, these
        /// carry neither kExternal nor kOutermost. tr must already be the matrix that maps back to
        /// source coordinates; identity skips the transform.
        /// </summary>
        private static void appendInnerRegion(RegionRegion pRegion, ref BoundaryLoops icBoundaryLoops, ref CommonArray<RegionPath> loops, RegionMatrix2D tr)
        {
            int numOfInner = pRegion.numOfInnerRegions();
            bool bTranslated = !tr.isIdentity();
            Matrix3 invM = tr.AsMatrix3();
            invM.Transpose();
            CommonArray<IRegionBuilder.Segment> loopSegList = new CommonArray<IRegionBuilder.Segment>();
            for (int j = 0; j < numOfInner; j++)
            {
                RegionRegion pInner = pRegion.getInnerRegion(j) as RegionRegion;
                int numOfInnerLoop = pInner.numOfBoundaries();
                for (int i = 0; i < numOfInnerLoop; i++)
                {
                    loops.AddLast(pInner.getBoundary(i));
                    pInner.getBoundary(i, ref loopSegList);
                    bool canBePolyLine = true;
                    CommonArray<Curve2d> curve2dList = new CommonArray<Curve2d>();
                    for (int k = 0; k < loopSegList.size(); k++)
                    {
                        IRegionBuilder.Segment loopSeg = loopSegList.at(k);
                        IRegionBuilder.Curve loopCurve = loopSeg.curve();
                        Curve2d pGeCurve = loopSeg.asGeCurve();
                        if (bTranslated) pGeCurve.TransformBy(invM);
                        HatchTools.appendEdgeToArray(pGeCurve, ref curve2dList, ref canBePolyLine);

                    }
                    DbHatch.HatchLoopType type = canBePolyLine ? (DbHatch.HatchLoopType.kPolyline | DbHatch.HatchLoopType.kDerived) : DbHatch.HatchLoopType.kDerived;
                    icBoundaryLoops.appendLoop(curve2dList, (int)type);
                }
            }
        }

        /// <summary>
        /// Builds regions straight from the source curves with no normalization, using the same
        /// detection-level rules as the point path. The caller owns the returned builder.
        /// </summary>
        private static IRegionBuilder computeRegionFromEntity(System.Collections.Generic.LinkedList<LcObjectWrapper> sourceObjectsId,
            bool hpIslandDetectionMode = true, int hpIslandDetection = 1)
        {
            IRegionBuilder.CurvePtrList curveArray = new IRegionBuilder.CurvePtrList();
            fillCurveArray(sourceObjectsId, ref curveArray);
            IRegionBuilder pBoundaryBuilder = RegionBuilderFactory.createObject();
            IRegionBuilder.IslandDetection detectionMode = (IRegionBuilder.IslandDetection)hpIslandDetection;
            if (!hpIslandDetectionMode) detectionMode = IRegionBuilder.IslandDetection.kIgnore;
            CommonArray<IRegionBuilder.Path> toolLoops = new CommonArray<IRegionBuilder.Path>();//output
            pBoundaryBuilder.computeRegions(curveArray, detectionMode, ref toolLoops, true);
            return pBoundaryBuilder;
        }

        /// <summary>
        /// Collects boundaries from every outer region and from each of its direct inner regions
        /// into one HatchParameters. It then makes the pattern from them. Inner regions of inner
        /// regions are not visited. The result is 1 on success and 0 when no boundary exists or the
        /// pattern is too dense.
        /// </summary>
        public static int computeHatchPatternFromEntity(System.Collections.Generic.LinkedList<LcObjectWrapper> sourceObjectsId,
    ref List<List<Curve2d>> boundarycurves, ref List<Line2d> patterns, List<HatchPatternLine> LineDefinitions, double globalangle, double scale = 1.0, bool solidhatch = false,
    bool hpIslandDetectionMode = true, int hpIslandDetection = 0)
        {
            IRegionBuilder pBoundaryBuilder = computeRegionFromEntity(sourceObjectsId, hpIslandDetectionMode, hpIslandDetection);
            HatchParameters parameters = new HatchParameters();
            for (int i = 0; i < pBoundaryBuilder.numOfOuterRegions(); i++)
            {
                IRegionBuilder.Region pRegion = pBoundaryBuilder.getOuterRegion(i);
                createHatchBoundariesFromRegion(pRegion, parameters);

                int numOfInnerRegion = pRegion.numOfInnerRegions();
                if (numOfInnerRegion > 0)
                {
                    for (int j = 0; j < numOfInnerRegion; j++)
                        createHatchBoundariesFromRegion(pRegion.getInnerRegion(j), parameters);
                }
            }
            // boundarycurves is replaced by the gathered list before pattern generation, so it is
            // filled even when CreatePatternFromEntity returns 0.
            boundarycurves = parameters.boundaryCurves;
            return CreatePatternFromEntity(pBoundaryBuilder, parameters.boundaryLoops, ref boundarycurves, ref patterns, LineDefinitions, globalangle, scale, solidhatch);
        }

        /// <summary>
        /// Gathers boundaries the same way as computeHatchPatternFromEntity, but only appends them
        /// to boundarloops and returns how many loops were appended.
        /// </summary>
        public static int computeHatchBoundaryFromEntity(System.Collections.Generic.LinkedList<LcObjectWrapper> sourceObjectsId,
               ref BoundaryLoops boundarloops, bool hpIslandDetectionMode = true, int hpIslandDetection = 0)
        {
            IRegionBuilder pBoundaryBuilder = computeRegionFromEntity(sourceObjectsId, hpIslandDetectionMode, hpIslandDetection);
            HatchParameters parameters = new HatchParameters();
            for (int i = 0; i < pBoundaryBuilder.numOfOuterRegions(); i++)
            {
                IRegionBuilder.Region pRegion = pBoundaryBuilder.getOuterRegion(i);
                createHatchBoundariesFromRegion(pRegion, parameters);

                int numOfInnerRegion = pRegion.numOfInnerRegions();
                if (numOfInnerRegion > 0)
                {
                    for (int j = 0; j < numOfInnerRegion; j++)
                        createHatchBoundariesFromRegion(pRegion.getInnerRegion(j), parameters);
                }
            }
            for (int i = 0; i < parameters.boundaryCurves.Count; i++)
            {
                // boundaryCurves and typeLoops are filled together in
                // createHatchBoundariesFromRegion, so index i refers to the same loop in both.
                boundarloops.appendLoop(new CommonArray<Curve2d>(parameters.boundaryCurves[i]), parameters.typeLoops[i]);
            }
            return parameters.boundaryCurves.Count;
        }

        public static List<Line2d> simpleClip(List<Line2d> targets, Polyline2d contour, bool invert=false)
        {
            return HatchTools.Clip(targets, contour, invert);
        }

        /// <summary>
        /// Each curve is cloned and wrapped in its own LcObjectWrapper with sequential ids, e.g.
        /// three curves get 0, 1 and 2, so the caller's curves are never touched. Island detection
        /// is forced on at level 1, whatever the entity path's default would be.
        /// </summary>
        public static int computeHatchPatternFromPolyline2d(System.Collections.Generic.List<Curve2d> sourceLine, HatchPatternData hatchPatternData,
          ref List<List<Curve2d>> boundaryCurves, ref List<Line2d> patterns, double globalAngle = 0, double scale = 1.0, bool solidHatch = false)
        {
            LinkedList<LcObjectWrapper> objectsID = new System.Collections.Generic.LinkedList<LcObjectWrapper>();
            Int32 entCount = 0;
            foreach (Curve2d curve in sourceLine)
            {
                var newobj = new LcObjectWrapper(entCount++, new Curve2d[] { curve.Clone() });
                objectsID.AddLast(newobj);
            }
            return computeHatchPatternFromEntity(objectsID, ref boundaryCurves, ref patterns,
                hatchPatternData.PatternLines, globalAngle,
                scale, solidHatch, true, 1);
        }

        /// <summary>
        /// Outer region 0 is read only to check that boundaries exist, while the pattern itself is
        /// made from all gathered loops. The builder is released on every return path here.
        /// patterns is cleared before any work, so a solid request or a refused dense pattern
        /// returns with it empty.
        /// </summary>
        static private int CreatePatternFromEntity(IRegionBuilder pBoundaryBuilder, List<RegionPath> loops,
    ref List<List<Curve2d>> boundarycurves, ref List<Line2d> patterns,
    List<HatchPatternLine> LineDefinitions, double globalangle, double scale = 1.0, bool solidhatch = false)
        {
            int numOfOuter = pBoundaryBuilder.numOfOuterRegions();

            RegionRegion pRegionRegion = pBoundaryBuilder.getOuterRegion(0) as RegionRegion;
            if (pRegionRegion == null)
            {
                pBoundaryBuilder.DeleteThis();
                return 0;
            }

            int numOfLoop = pRegionRegion.numOfBoundaries();
            int numOfInnerLoop = pRegionRegion.numOfInnerBoundaries();
            int numOfInnerRegion = pRegionRegion.numOfInnerRegions();
            if (numOfLoop == 0)
            {
                pBoundaryBuilder.DeleteThis();
                return 0;
            }
            System.Console.WriteLine("--numOfBoundaries: " + numOfLoop.ToString());
            System.Console.WriteLine("--numOfInnerBoundaries: " + numOfInnerLoop.ToString());
            System.Console.WriteLine("--numOfInnerRegions: " + numOfInnerRegion.ToString());

            patterns.Clear();
            if (!solidhatch)
            {
                RegionExtents bound = new RegionExtents();
                List<RegionPath> region_paths = new List<RegionPath>();
                foreach (var loop in loops)
                {
                    // The extents of all loops are merged into one bounding box, used only for the
                    // density estimate.
                    bound.unitedWith(loop.getExtents(true));
                    region_paths.Add(loop);
                }

                double boundarea = (bound.maxPoint().x - bound.minPoint().x) * (bound.maxPoint().y - bound.minPoint().y);
                int totalnum = 0;
                foreach (var definition in LineDefinitions)
                {
                    // Estimated line count per definition is ceil(box area / (pattern length at
                    // 10.0 × |Y offset|)). For example, a 100 by 50 box, pattern length 10 and
                    // offset 0.5 give ceil(5000 / 5) = 1000. Scale is not part of the estimate.
                    double patternlinepitch = HatchPatternLine.PatternLineLength(definition.Dashes, 10.0);
                    double OffsetY = System.Math.Abs(definition.PatternOffset_Y);
                    totalnum += (int)System.Math.Ceiling(boundarea / (patternlinepitch * OffsetY));
                }
                // Above ten million estimated lines the hatch is refused and 0 is returned.
                if (totalnum > 10000000)
                {
                    System.Console.WriteLine("warning: too much patternloop: " + totalnum.ToString());
                    pBoundaryBuilder.DeleteThis();
                    return 0;
                }

                // The pattern base point is a default-constructed point here, unlike evalHatch,
                // which takes it from the caller.
                RegionPoint2D axis = new RegionPoint2D();
                HatchTools.makeDashHatch(region_paths, LineDefinitions, axis, globalangle, scale, ref patterns);
            }
            pBoundaryBuilder.DeleteThis();
            return 1;
        }

        /// <summary>
        /// Turns each boundary of one region into a list of cloned curves. The parallel lists in
        /// pParameters receive the boundary path, the curves and the loop type.
        /// </summary>
        static private void createHatchBoundariesFromRegion(IRegionBuilder.Region pRegion, HatchParameters pParameters)
        {
            int numOfLoop = pRegion.numOfBoundaries();
            for (int j = 0; j < numOfLoop; j++)
            {
                // create a boundary
                CommonArray<IRegionBuilder.Segment> loopSegList = new CommonArray<IRegionBuilder.Segment>();
                pRegion.getBoundary(j, ref loopSegList);
                bool bAllLine = true;
                CommonArray<ObjectID> usedObjIds = new CommonArray<ObjectID>();
                CommonArray<Curve2d> curve2dList = new CommonArray<Curve2d>();
                for (int i = 0; i < loopSegList.size(); i++)
                {
                    appendBoundarySegmentToArray(loopSegList.at(i), ref curve2dList, ref usedObjIds, ref bAllLine);
                }
                int loopType;
                if (j == 0)
                {
                    // kPolyline is set only when the boundary is a single segment and that segment
                    // kept bAllLine true. The first boundary gets kExternal, later ones
                    // kOutermost.
                    if (loopSegList.size() == 1 & bAllLine)
                        loopType = (int)(DbHatch.HatchLoopType.kExternal | DbHatch.HatchLoopType.kPolyline);
                    else
                        loopType = (int)DbHatch.HatchLoopType.kExternal;
                }
                else
                {
                    if (loopSegList.size() == 1 & bAllLine)
                        loopType = (int)(DbHatch.HatchLoopType.kPolyline | DbHatch.HatchLoopType.kOutermost);
                    else
                        loopType = (int)DbHatch.HatchLoopType.kOutermost;
                }
                // Null entries are dropped and the rest cloned, so the stored curves do not share
                // objects with the working array.
                List<Curve2d> curve2dclonelist = new List<Curve2d>();
                foreach (var curveitem in curve2dList)
                    if (curveitem != null) curve2dclonelist.Add(curveitem.Clone());

                // The RegionPath is stored so CreatePatternFromEntity can hatch against the
                // builder's own boundaries.
                pParameters.boundaryLoops.Add((pRegion as RegionRegion).getBoundary(j));
                pParameters.boundaryCurves.Add(curve2dclonelist);
                pParameters.typeLoops.Add(loopType);
            }
        }

        /// <summary>
        /// Appends one segment's curve; a segment without a curve is skipped. When
        /// appendEdgeToArray returns 0, the source object id is added to objIds once, with
        /// duplicates found by a linear scan. The cast to CmCurve relies on the builder's curves
        /// being the CmCurve items made by fillCurveArray.
        /// </summary>
        static private void appendBoundarySegmentToArray(IRegionBuilder.Segment pSegment, ref CommonArray<Curve2d> edgeArray, ref CommonArray<ObjectID> objIds, ref bool canBePolyline)
        {
            IRegionBuilder.Curve loopCurve = pSegment.curve();
            Curve2d pGeCurve = pSegment.asGeCurve();
            if (pGeCurve == null) return;
            if (HatchTools.appendEdgeToArray(pGeCurve, ref edgeArray, ref canBePolyline) == 0)
            {
                ObjectID objId = (loopCurve as HatchTools.CmCurve).objectId();
                if (!objId.isNull())
                {
                    bool bFound = false;
                    for (int j = 0; j < objIds.size(); j++)
                    {
                        if (objId == objIds[j])
                        {
                            bFound = true;
                            break;
                        }
                    }
                    if (!bFound)
                        objIds.append(objId);
                }
            }
            pGeCurve = null;
        }

        /// <summary>
        /// Skips null items, items with a null or null-valued ObjectID, and items with no curve
        /// list. Each remaining curve is wrapped untransformed with the translation flag false, and
        /// the method always returns 0.
        /// </summary>
        static private int fillCurveArray(System.Collections.Generic.LinkedList<LcObjectWrapper> sourceObjectsId,
            ref IRegionBuilder.CurvePtrList curveArray)
        {
            for (int idx = 0; idx < sourceObjectsId.Count; idx++)
            {
                var item = sourceObjectsId.ElementAt(idx);
                //ObjectID now it use ObjectWarp, cause old inner structure
                if (item == null || item.ObjectID == null || item.ObjectID.isNull() || item.Curve == null) continue;
                for (int i = 0; i < item.Curve.Count; i++)
                {
                    curveArray.push_back(new HatchTools.CmCurve(item.ObjectID, item.Curve[i], false));//No isNormx
                }
            }
            return 0;//success
        }

        /// <summary>
        /// Like the other overload, but each curve first goes through the transposed normalization
        /// matrix. TransformBy is called on the stored curve object itself, and that same object is
        /// wrapped with isTranslated as its flag.
        /// </summary>
        static private int fillCurveArray(System.Collections.Generic.LinkedList<LcObjectWrapper> sourceObjectsId,
            RegionMatrix2D normMatrix2d, ref IRegionBuilder.CurvePtrList curveArray, RegionExtents range)
        {
            Boolean isTranslated = !normMatrix2d.isIdentity();
            Matrix3 invM = normMatrix2d.AsMatrix3();
            invM.Transpose();

            for (int idx = 0; idx < sourceObjectsId.Count; idx++)
            {
                var item = sourceObjectsId.ElementAt(idx);
                //ObjectID now it use ObjectWarp, cause old inner structure
                if (item == null || item.ObjectID == null || item.ObjectID.isNull() || item.Curve == null) continue;
                for (int i = 0; i < item.Curve.Count; i++)
                {
                    var curve = item.Curve[i];
                    if (isTranslated) curve.TransformBy(invM);
                    curveArray.push_back(new HatchTools.CmCurve(item.ObjectID, item.Curve[i], isTranslated));
                }
            }
            return 0;//success
        }
        /// <summary>
        /// Builds a circular arc from two endpoints, the bugle value and flag, then converts it to
        /// a Curve2d.
        /// </summary>
        public static Curve2d MakeArcFromBugleVertex(Vector2 start,Vector2 end,double bugle,bool flag)
        {
            return RegionToGeo.curve2d(new RegionCircArc(start, end, bugle, flag));
        }

        
        /// <summary>
        /// Intersects a fixed full ellipse, parameter range 0 to 2π, with a horizontal line through
        /// p1, and returns how many intersection points were found.
        /// </summary>
        public static int TestEllipase()
        {
            RegionEllipArc ell2 = new RegionEllipArc(
                new RegionPoint2D(2432.520664389549, 1456.6871471997329),
                new RegionVector2D(0.9241852034927274, 0.3819446421212192),
                 new RegionVector2D(-0.3819446421212192, 0.9241852034927274),
                 1071.4159278340926,
                 431.1636085519617,
                 0,
                 Math.PI * 2
                );
            RegionPoint2D p1 = new RegionPoint2D(0, 1982.2631774848498);
            RegionVector2D vec1 = new RegionVector2D(1, 0);
            RegionLine line = new RegionLine(p1, vec1);
            CommonTol tol = CommonTol.GTol;
            var inter1 = new RegionCurveCurveInt(ell2, line, new RegionInterval(0, Math.PI * 2, 1e-9), null, tol);
            return inter1.numIntPoints();
        }
        /// <summary>
        /// Returns the ellipse parameters of the two points packed as X for the start and Y for the
        /// end, not as a geometric vector.
        /// </summary>
        public static Vector2 EvalEllipseStartangEndang(Vector2 center,Vector2 majorAxis,Vector2 minorAxis,double majorR,double minorR,Vector2 startPoint,Vector2 endPoint)
        {
            Vector2 rst = new Vector2();
            RegionEllipArc ell = new RegionEllipArc(new RegionPoint2D(center), new RegionVector2D(majorAxis), 
                new RegionVector2D(minorAxis), majorR, minorR);
            rst.X= ell.paramOf(startPoint);
            rst.Y = ell.paramOf(endPoint);
            return rst;
        }
        /// <summary>
        /// 顺时针转与refvec的夹角
        /// </summary>
        public static double ClockwiseAngle(Vector2 vec,Vector2 refvec)
        {
            // Atan2 of cross over dot gives a signed angle in (-π, π], whatever the vector
            // lengths. Its absolute value is then placed on a 0 to 2π scale by the sign of the
            // cross product. For example, with sin > 0 and atan2 giving 1.0 the result is 1.0, and
            // with sin < 0 and atan2 giving -1.0 it is 2π - 1.0 ≈ 5.283. Equal directions give 2π
            // rather than 0.
            double cos = vec.Dot(refvec);
            double sin = vec.Cross(refvec);
            double rst = Math.Atan2(sin, cos);
            if (rst < 0) rst = -rst;
            if (sin > 0)
                return rst;
            else
                return 2 * Math.PI - rst;
        }
        /// <summary>
        /// 逆时针转与refvec的夹角
        /// </summary>
        public static double AntiClockwiseAngle(Vector2 vec, Vector2 refvec)
        {
            // This mirrors ClockwiseAngle: sin > 0 maps to 2π minus the angle, otherwise the angle
            // itself, so equal directions give 0 and opposite ones give π.
            double cos = vec.Dot(refvec);
            double sin = vec.Cross(refvec);
            double rst = Math.Atan2(sin, cos);
            if (rst < 0) rst = -rst;
            if (sin > 0)
                return 2 * Math.PI - rst;
            else
                return rst;
        }
        /// <summary>
        /// 判断两个点是否一致
        /// </summary>
        public static bool EqualPoint(Vector2 p1,Vector2 p2)
        {
            // Compares using the shared CommonTol.GTol tolerance.
            return CommonTol.EqualPoints(p1, p2, CommonTol.GTol);
        }
        /// <summary>
        /// 两条直线平行
        /// </summary>
        public static bool ParalleLines(Vector2 linestart, Vector2 lineend, Vector2 linestart2, Vector2 lineend2)
        {
            // Direction vectors are end minus start, so the order in which each line's endpoints
            // are given does not matter to the parallel test.
            RegionVector2D v1 = new RegionVector2D(lineend-linestart);
            RegionVector2D v2 = new RegionVector2D(lineend2 - linestart2);
            return v1.isParallelTo(v2);
        }


    }
}
