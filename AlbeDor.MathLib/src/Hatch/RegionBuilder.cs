/*
 * Builds planar hatch regions from boundary curves. The pick-point entry refines the curves and
 * first tries one closed chain. Otherwise it turns curves into paths, splits them where they
 * cross, ties path ends to shared vertices, bridges small gaps, and walks the vertex graph to find
 * the loop around the pick point and its islands. Other entries build regions from all closed
 * loops without a pick point, rebuild regions from a hatch's loops, and trim such a region with
 * cutting curves before writing loops back to the hatch. The steps share the instance's path
 * lists, vertex list, extents, outer path and sticky error code, so every entry resets that state
 * first.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using RegionSegList = System.Collections.Generic.LinkedList<AlbeDor.MathLib.Hatch.RegionSegment>;

namespace AlbeDor.MathLib.Hatch
{
    internal partial class RegionBuilder : RegionObject ,IRegionBuilder
    {
        private int m_Identity;
        /// <summary>
        /// Larger of the global pixel densities on X and Y, set in the constructor; its inverse
        /// becomes the visual gap tolerance.
        /// </summary>
        private double m_PixelDensityPerUnitSquare = 1.0;
        /// <summary>
        /// Largest gap, in drawing units, treated as visually closed. The constructor sets it to 1
        /// / pixel density, e.g. a density of 200 gives 0.005. With flood fill it is recomputed
        /// from the flood-fill view density, which can only make it larger.
        /// </summary>
        private double m_VisualGapTol;
        /// <summary>
        /// User gap tolerance set through setHPGAPTOL; maxGapDistance takes the larger of it and
        /// the visual gap tolerance, and coverGaps only does its vertex pairing stage when it is
        /// positive.
        /// </summary>
        private double m_HPGAPTOL;
        /// <summary>
        /// Region built around the pick point, or the first restored region; getOuterRegion(0)
        /// returns it, and numOfOuterRegions reports zero while it is null.
        /// </summary>
        private RegionRegion m_pMainRegion;
        /// <summary>
        /// Region being cut while trimRegions runs; findBoundaries keeps only trimmer paths it
        /// encloses, and trimRegions classifies split pieces against it.
        /// </summary>
        private RegionRegion m_pTrimmedRegion;
        /// <summary>
        /// Further outer regions beyond the main one, exposed as getOuterRegion(1) onwards.
        /// </summary>
        private CommonArray<RegionRegion> m_RegionList = new CommonArray<RegionRegion>();
        /// <summary>
        /// Vertices where open paths start and end, built by createVertices and walked by
        /// createClosedLoops; it is null when no open path was attached.
        /// </summary>
        private RegionVertexList m_pVertices;
        /// <summary>
        /// Closed path found so far that holds the pick point; it becomes the outer loop of the
        /// main region and is set back to null once a region takes it over.
        /// </summary>
        private RegionPath m_pOuterPath;
        /// <summary>
        /// Open paths still to be processed; createVertices moves them onto vertices and then
        /// refills this list with the attached ones.
        /// </summary>
        private RegionPathList m_PathList = new RegionPathList();
        /// <summary>
        /// Deep copy of the open path list taken by backupPaths; recompute and trimRegions restart
        /// from it.
        /// </summary>
        private RegionPathList m_pPathListBackup;

        /// <summary>
        /// Closed paths that do not hold the pick point; they are the island candidates for the
        /// main region.
        /// </summary>
        private RegionPathList m_ClosedPathList = new RegionPathList();
        private RegionPathList m_pClosedPathListBackup;
        /// <summary>
        /// Endpoint pairs recorded through addUnmatchedPoints; coverGaps merges each pair into one
        /// vertex or bridges it.
        /// </summary>
        private CommonArray<RegionLineSeg> m_UnmatchedPoints = new CommonArray<RegionLineSeg>();

        /// <summary>
        /// Extents stored with the backup so restoreData can put the working area back.
        /// </summary>
        private RegionExtents m_ExtentsBackup = new RegionExtents();
        /// <summary>
        /// Working area. Paths and vertices outside it are dropped, and it shrinks to the outer
        /// path's box (enlarged slightly) once an outer path is found.
        /// </summary>
        private RegionExtents m_Extents = new RegionExtents();

        /// <summary>
        /// While false, removePathFromLists leaves both lists untouched; bulk deletion and region
        /// assembly switch it off for their duration.
        /// </summary>
        private bool m_bRemovePathFromLists = true;
        /// <summary>
        /// Set when computeRegions narrowed the working area to closed paths around the pick point;
        /// findBoundaries then purges paths outside that area once and clears the flag.
        /// </summary>
        private bool m_bAreaChanged = false;
        /// <summary>
        /// Greedy gap search, switched on only for the second recompute pass. It lets
        /// createClosedLoop bridge dead ends to nearby vertices or path points, and
        /// appendClosedPath switches it off once an outer path exists.
        /// </summary>
        private bool m_bGreedySearchForGaps;

        /// <summary>
        /// Current operation; findBoundaries, appendClosedPath and coverGaps branch on it.
        /// </summary>
        private Operation m_Operation = 0;

        /// <summary>
        /// Point the main region must contain; classifying closed paths against it decides which
        /// one is outer and which are island candidates.
        /// </summary>
        private RegionPoint2D m_PickPoint = new RegionPoint2D();
        private bool m_bPickPointSpecified;
        /// <summary>
        /// Island policy. kIgnore stops at the outer boundary and drops loops inside regions.
        /// kOuter discards closed paths that lie inside other closed paths.
        /// </summary>
        private IRegionBuilder.IslandDetection m_IslandDetection;

        private bool m_bDebugMode;

        /// <summary>
        /// Vertex count after createVertices; createClosedLoop allows twice this many steps per
        /// walk, and coverGaps decrements it when it merges vertices.
        /// </summary>
        private int m_NumOfVertices;

        /// <summary>
        /// Working tolerance, copied from the constructor argument or the global tolerance.
        /// </summary>
        private CommonTol m_Tolerance = CommonTol.GlobalTol();

        /// <summary>
        /// Sticky error code: setErrorCode stores a code only while this is still eOk, so the first
        /// recorded failure survives later ones.
        /// </summary>
        private IRegionBuilder.ErrorCode m_eErrorCode;

        /// <summary>
        /// Inverse of the normalization matrix passed to computeRegions; getNormalizationMatrix
        /// returns it.
        /// </summary>
        private RegionMatrix2D m_NormalizationMatrix = new RegionMatrix2D();

        /// <summary>
        /// Static entity containers cleared by initialize; createRegionEntities only recurses when
        /// the region container is set.
        /// </summary>
        static RegionEntityContainer s_pCurveContainer = null;

        static RegionEntityContainer s_pVertexContainer = null;

        static RegionEntityContainer s_pCurveSegmentContainer = null;

        static RegionEntityContainer s_pCurveLoopContainer = null;

        static RegionEntityContainer s_pRegionContainer = null;

        static RegionDatabase s_pDatabase = null;

        /// <summary>
        /// When 1, every finished main region is passed to createRegionEntities; it starts at 0.
        /// </summary>
        static int s_bCheckData = 0;
        static bool s_bEnableLog = false;
        static int s_LogHatch = 0;

        /// <summary>
        /// When 0, recompute skips its greedy gap-search pass.
        /// </summary>
        static int s_GreedySearch = 1;

        /// <summary>
        /// Kind of work in progress. kCreateRegion enables closed-path sorting and gap covering in
        /// findBoundaries, kTrimRegion keeps only trimmer paths inside the trimmed region, and
        /// kRecomputeRegion adds the bridging of branching vertices in coverGaps.
        /// </summary>
        public enum Operation
        {
            kCreateRegion,
            kUpdateRegion,
            kRestoreRegion,
            kRecomputeRegion,
            kTrimRegion
        };

        public RegionBuilder(CommonTol tol = null)
        {
            // A given tolerance is copied; otherwise the global tolerance set by the field
            // initializer stays.
            if (tol != null)
            {
                m_Tolerance = new CommonTol(tol);
            }

            // Clears the static id counter, the deleted-object maps and the per-vertex path
            // maximum for a fresh run.
            RegionObjectIds.resetIds();
            RegionBuilder.s_DeletedPathList.Clear();
            RegionBuilder.s_DeletedSegmentList.Clear();
            RegionBuilder.s_DeletedVertexList.Clear();
            RegionBuilder.s_DeletedCovertexList.Clear();
            CommonTol.g_MaxNumOfPathsOnVertex = 0;
            // Both lists record this builder as their owner; createRegionsFromLoops uses the owner
            // to pause list removal while loops move into a region.
            m_PathList.m_pOwner = this;
            m_ClosedPathList.m_pOwner = this;

            // A second builder is refused while one is registered; the static bookkeeping above
            // has been cleared even when this throws.
            if (s_pRegionBuilder != null)
            {
                throw new System.IO.InvalidDataException();
            }

            // The visual gap tolerance is the inverse of the larger pixel density. For example,
            // densities 100 and 250 give 1/250 = 0.004; a zero density leaves it at 0.
            m_PixelDensityPerUnitSquare = Math.Max(CommonGlobal.pixelDensity.X, CommonGlobal.pixelDensity.Y);
            if (!CommonTol.isZero(m_PixelDensityPerUnitSquare, m_Tolerance.equalReal()))
            {
                m_VisualGapTol = 1.0 / m_PixelDensityPerUnitSquare;
            }
        }

        /// <summary>
        /// Writes a vertex list to the console: a null or empty marker, or the count followed by
        /// each vertex's id, path count, covertices and paths. findBoundaries, createClosedLoops
        /// and createClosedLoop call it at many stages.
        /// </summary>
        private static void Dump(string fromwhere, RegionVertexList vs)
        {
            Console.WriteLine("Dump From: " + fromwhere);
            if (vs == null)
            {
                Console.WriteLine("Dump Null");
                return;
            }

            if (vs.Count() == 0)
            {
                Console.WriteLine("Dump Empty");
                return;
            }

            Console.WriteLine("Dump Vertices Size: " + vs.Count().ToString());

            foreach (RegionVertex v in vs)
            {
                Console.WriteLine("Dump ID: " + v.identity().ToString());
                Console.WriteLine("Dump NumOfPath: " + v.numOfPaths().ToString());
                Console.WriteLine("Dump Covertex: " + v.debug_show_covertex());
                Console.WriteLine("Dump Pathlist: " + v.debug_show_pathlist());
            }
        }

        public int identity()
        {
            return (this.m_Identity);
        }

        /// <summary>
        /// Returns the registered builder and throws when none exists; ObjectAnyway returns null in
        /// that case.
        /// </summary>
        public static RegionBuilder Object()
        {
            if (s_pRegionBuilder == null) { throw new NullReferenceException(); }
            return (s_pRegionBuilder);
        }

        public static RegionBuilder ObjectAnyway()
        {
            return (RegionBuilder.s_pRegionBuilder);
        }

        /// <summary>
        /// Unregisters the builder so createObjectEnt or the constructor can make a new one.
        /// </summary>
        public void DeleteThis()
        {
            s_pRegionBuilder = null;
        }

        /// <summary>
        /// Returns the registered builder and creates it on the first call; a constructor exception
        /// gives null instead of propagating.
        /// </summary>
        public static IRegionBuilder createObjectEnt()
        {
            try
            {
                if (s_pRegionBuilder == null)
                    s_pRegionBuilder = new RegionBuilder(null);
                return RegionBuilder.s_pRegionBuilder;
            }
            catch
            {
                return (null);
            }
        }

        /// <summary>
        /// Drops every static entity container, which also stops createRegionEntities from
        /// recursing.
        /// </summary>
        public static void initialize()
        {
            s_pCurveContainer = null;
            s_pVertexContainer = null;
            s_pCurveSegmentContainer = null;
            s_pCurveLoopContainer = null;
            s_pRegionContainer = null;
        }

        public static void uninitialize()
        {
            if (s_pVertexContainer == null)
            {
                s_pVertexContainer = null;
            }

            if (s_pCurveContainer == null)
            {
                s_pCurveContainer = null;
            }
            if (s_pCurveSegmentContainer == null)
            {
                s_pCurveSegmentContainer = null;
            }
            if (s_pCurveLoopContainer == null)
            {
                s_pCurveLoopContainer = null;
            }

            if (s_pRegionContainer == null)
            {
                s_pRegionContainer = null;
            }
        }

        //公开方法:
        public virtual IRegionBuilder.ErrorCode computeRegions(IRegionBuilder.CurvePtrList inputCurves,
            Point2d point, IRegionBuilder.IslandDetection islandDetection = IRegionBuilder.IslandDetection.kOuter,
            Box2 range = null, Matrix3 normalizationMatrix = null)
        {
            // Main entry: builds the region around point from inputCurves. A given range must be
            // non-empty and contain the point. The tolerance scaling applied for several curves is
            // undone in the finally block.
            if (range != null)
            {
                if (range.IsEmpty() || !range.ContainsPoint(point.XY))
                {
                    m_eErrorCode = IRegionBuilder.ErrorCode.eInvalidInput;
                    return (m_eErrorCode);
                }
            }

            // The error code starts at eOk for this run; helpers record failures into it.
            this.m_eErrorCode = IRegionBuilder.ErrorCode.eOk;
            var tempTolerance = new CommonTol(m_Tolerance);

            try
            {
                // reset(true) also drops the backups, so nothing from a previous run survives.
                this.reset(true);
                m_IslandDetection = islandDetection;
                if (normalizationMatrix != null)
                {
                    // Stores the inverse of the given matrix; within this class only
                    // getNormalizationMatrix reads it back.
                    m_NormalizationMatrix = (RegionMatrix2D)normalizationMatrix.Invert();
                }

                m_Operation = Operation.kCreateRegion;
                m_PickPoint = (RegionPoint2D)point;
                m_bPickPointSpecified = true;
                int numOfCurves = inputCurves.Count();
                var curveList = new IRegionBuilder.CurvePtrList();
                // refineCurveList drops point-like curves, curves outside the range and curves
                // fully covered by others, and collects the survivors' extents into m_Extents. The
                // call fails when no curve survives or the pick point lies outside those extents.
                if (!(refineCurveList(inputCurves, (RegionExtents)range, ref curveList, ref m_Extents) && m_Extents.contains(m_PickPoint, 0)))
                {
                    return (IRegionBuilder.ErrorCode.eInvalidInput);
                }

                // From here numOfCurves counts the refined curves.
                numOfCurves = curveList.Count();
                // With flood fill, the gap tolerance follows the flood-fill view density, capped
                // at the main density. For example, main 200 and flood fill 50 give 1/50 = 0.02,
                // while flood fill 400 is capped to 200 and gives 0.005.
                if (CommonGlobal.isFloodFillUsed())
                {
                    Vector2 floodfillPixelDensity = CommonGlobal.getFloodFillViewPixelDensity().XY;
                    double maxFloodfillDisplayDensityPerUnitSquare = Math.Max(floodfillPixelDensity.X, floodfillPixelDensity.Y);
                    if (maxFloodfillDisplayDensityPerUnitSquare > m_PixelDensityPerUnitSquare)
                    {
                        maxFloodfillDisplayDensityPerUnitSquare = m_PixelDensityPerUnitSquare;
                    }
                    m_VisualGapTol = 1.0 / maxFloodfillDisplayDensityPerUnitSquare;
                }

                // The chaining test uses the gap tolerance capped at 1e-4 as its point tolerance.
                // For example, 0.02 becomes 1e-4, 5e-5 is kept, and zero stays zero.
                var maxGap = Math.Max(m_VisualGapTol, m_HPGAPTOL);
                if (maxGap > 1e-4)
                {
                    maxGap = 1e-4;
                }
                var stdTol = new CommonTol ( m_Tolerance.equalReal(), maxGap, maxGap );
                // findSingleClosedPath returns a path only when none of the curves is closed and
                // all of them chain end to start into one loop. Otherwise it returns null, and the
                // curves it took are appended back to the list, so the list order can change.
                var closedPath = findSingleClosedPath(ref curveList, stdTol);

                if (closedPath != null)
                {
                    // A chain that still has a gap is accepted as it is when it encloses the pick
                    // point.
                    if (closedPath.hasGap())
                    {
                        if (closedPath.isEnclosing(m_PickPoint, stdTol ))
                        {
                            m_pMainRegion = new RegionRegion(closedPath, null);
                            return IRegionBuilder.ErrorCode.eOk;
                        }
                        else
                        {
                            return IRegionBuilder.ErrorCode.eInvalidInput;
                        }
                    }
                    else
                    {
                        // A gap-free chain that crosses itself goes through findBoundaries, which
                        // splits it and picks the piece around the pick point; numOfCurves is
                        // reused for the crossing count.
                        numOfCurves = closedPath.computeSelfIntersections();
                        if (numOfCurves != 0)
                        {
                            m_PathList.push_front(closedPath);
                            m_bAreaChanged = false;
                            var ec = findBoundaries(false, false);
                            if (ec == IRegionBuilder.ErrorCode.eOk)
                            {
                                // The region takes m_pOuterPath as left by findBoundaries; no
                                // islands are added in this branch.
                                m_pMainRegion = new RegionRegion(m_pOuterPath, null);
                                return ec;
                            }
                            else
                            {
                                return ec;
                            }
                        }
                        else if (closedPath.isEnclosing(m_PickPoint, stdTol ))
                        {
                            m_pMainRegion = new RegionRegion(closedPath, null);
                            return IRegionBuilder.ErrorCode.eOk;
                        }
                        else
                        {
                            return IRegionBuilder.ErrorCode.eInvalidInput;
                        }
                    }
                }
                else
                {
                    // Every refined curve was filtered out.
                    if (numOfCurves == 0)
                    {
                        return (IRegionBuilder.ErrorCode.eEmptyCurveList);
                    }

                    // One curve: it must be closed, closable, or of a kind that may close on
                    // itself after self-intersection (polyline, spline entity or composite curve).
                    if (numOfCurves == 1)
                    {
                        var curve = curveList.First();
                        RegionCurve pEdgeCurve = curve.geometry(IRegionBuilder.Curve.Dir.kForward);
                        bool bClosedCurve = pEdgeCurve.isClosed();
                        bool bSupportedCurve = pEdgeCurve.isKindOf(RegionEntity.Type.kPolyline)
                            || pEdgeCurve.isKindOf(RegionEntity.Type.kSplineEnt)
                            || pEdgeCurve.isKindOf(RegionEntity.Type.kCompositeCurve);

                        // The curve's axis-aligned box; the pick point must lie in it before a
                        // near-closed curve is snapped shut.
                        var clippedArea = new RegionBoundBlock(pEdgeCurve.getOrthoExtents());

                        if (!bClosedCurve)
                        {
                            RegionPoint2D startPoint = new RegionPoint2D();
                            RegionPoint2D endPoint = new RegionPoint2D();

                            if (pEdgeCurve.hasStartPoint(ref startPoint)
                                && pEdgeCurve.hasEndPoint(ref endPoint))
                            {
                                double gap = endPoint.distanceTo(startPoint);

                                // An open curve whose ends are less than 0.001 apart is closed by
                                // moving its end onto its start, e.g. ends 0.0004 apart. A gap of
                                // exactly 0, or 0.001 and above, is left alone.
                                if (gap > 0 && gap < 0.001 && clippedArea.contains(m_PickPoint) )
                                {
                                    bClosedCurve = makeCurveClose(pEdgeCurve);
                                }
                            }
                        }

                        // An open curve of an unsupported kind cannot bound a region.
                        if (!bClosedCurve && !bSupportedCurve)
                        {
                            return (IRegionBuilder.ErrorCode.eInvalidInput);
                        }
                        else
                        {
                            // The working extents shrink to the curve's box and then grow by
                            // ENLARGE_FACTOR times their diagonal, so the curve lies strictly
                            // inside the area.
                            m_Extents.intersectWith(clippedArea.asExtents());
                            m_Extents.swell(CommonTol.ENLARGE_FACTOR * m_Extents.diagonalLength());
                        }

                        RegionPath pPath = null;
                        try
                        {
                            // A failure while building the path is reported as out of memory.
                            pPath = new RegionPath(curve, m_Tolerance);
                        }
                        catch
                        {
                            return (IRegionBuilder.ErrorCode.eOutOfMemory);
                        }

                        if (pPath.isNull())
                        {
                            return (IRegionBuilder.ErrorCode.eInvalidInput);
                        }

                        numOfCurves = 0;
                        // Only the supported kinds are checked for self-crossings, using the
                        // tolerance scaled to the coordinate range.
                        if (bSupportedCurve)
                        {
                            numOfCurves = pPath.computeSelfIntersections(realisticTolerance());
                        }

                        // An open path without crossings can still be closed when the gap limit is
                        // positive: either its ends are within that limit, or one end lies near
                        // another point of the path.
                        if (!pPath.isClosed() && numOfCurves == 0)
                        {
                            double maxGapd = Math.Max(m_VisualGapTol, m_HPGAPTOL);
                            if (maxGapd > 0)
                            {
                                RegionPoint2D startPoint = new RegionPoint2D();
                                RegionPoint2D endPoint = new RegionPoint2D();
                                if (pPath.getEndPoints(ref startPoint, ref endPoint))
                                {
                  
                                    // Ends closer than the gap limit are joined by a straight
                                    // bridge from the end point back to the start point, which
                                    // closes the path.
                                    if (startPoint.distanceTo(endPoint) < maxGapd)
                                    {
                                        RegionSegment pSeg = new RegionSegment(new RegionBridgeCurve(endPoint, startPoint), m_Tolerance, IRegionBuilder.Curve.Dir.kForward);
                                        pPath.addSegment(pSeg);
                                        m_pMainRegion = new RegionRegion(pPath, null);
                                        return IRegionBuilder.ErrorCode.eOk;
                                    }
                                    else
                                    {
                                        //试图从Gap插入:
                                        RegionPoint2D gapPointOnPath = new RegionPoint2D();
                                        double gapPathParam = 0.0;
                                        bool gapAtStart = false;
                                        // Otherwise the code looks for a point on the path within
                                        // the gap limit of the start point (tried first) or of the
                                        // end point; gapAtStart records which end matched.
                                        if ((gapAtStart = pPath.findClosestInnerPointOnPath(startPoint, maxGapd, ref gapPointOnPath, ref gapPathParam))
                                            || (pPath.findClosestInnerPointOnPath(endPoint, maxGapd, ref gapPointOnPath, ref gapPathParam)))
                                        {
                                            RegionVertex pGapVertex = null;
                                            RegionPath pSplittedPath = null;
                                            // The path is split at the found point, and the split
                                            // vertex is released because a lone loop needs no
                                            // vertices. If the start matched, the original path
                                            // gets a bridge from the start point to the split
                                            // point. If the end matched, the split-off part gets a
                                            // bridge from the end point.
                                            if (pPath.split(gapPointOnPath, ref pSplittedPath, ref pGapVertex, null))
                                            {
                                                if (gapAtStart)
                                                {
                                                    pPath.setStartVertex(null);
                                                    pPath.setEndVertex(null);
                                                    if (pGapVertex != null)
                                                        pGapVertex.release(false);
                                                    RegionSegment pSeg = new RegionSegment(new RegionBridgeCurve(startPoint, gapPointOnPath), m_Tolerance, IRegionBuilder.Curve.Dir.kForward);
                                                    pPath.addSegment(pSeg);
                                                    m_pMainRegion = new RegionRegion(pPath, null);
                                                }
                                                else
                                                {
                                                    pSplittedPath.setStartVertex(null);
                                                    pSplittedPath.setEndVertex(null);
                                                    if (pGapVertex != null)
                                                        pGapVertex.release(false);
                                                    RegionSegment pSeg = new RegionSegment(new RegionBridgeCurve(endPoint, gapPointOnPath), m_Tolerance, IRegionBuilder.Curve.Dir.kForward);
                                                    pSplittedPath.addSegment(pSeg);
                                                    m_pMainRegion = new RegionRegion(pSplittedPath, null);
                                                }
                                                return IRegionBuilder.ErrorCode.eOk;
                                            }
                                        }
                                    }
                                }
                            }
                            // Nothing closed the path, so it is dropped and eOpenPath returned.
                            pPath = null;
                            return IRegionBuilder.ErrorCode.eOpenPath;
                            }
                        else if (numOfCurves == 0)
                        {
                            // A closed path without crossings becomes the region directly. A
                            // failure after the region object exists is reported as unknown; a
                            // failure before that, as out of memory.
                            try
                            {
                                m_pMainRegion = new RegionRegion(pPath, null);
                            }
                            catch
                            {
                                if (m_pMainRegion != null)
                                {
                                    m_pMainRegion = null;
                                    return IRegionBuilder.ErrorCode.eUnknownError;
                                }
                                else
                                {
                                    return IRegionBuilder.ErrorCode.eOutOfMemory;
                                }
                            }

                            // The path is also remembered as the outer path.
                            m_pOuterPath = pPath;
                        }
                        else
                        {
                            // A self-crossing path runs the full pipeline, with a backup taken
                            // first when a gap tolerance exists. If that fails, recompute retries
                            // from that backup.
                            m_PathList.push_back(pPath);
                            var ec = extractRegions(maxGapDistance() > 0.0);
                            if (ec != IRegionBuilder.ErrorCode.eOk)
                            {
                                return ((maxGapDistance() > 0.0) ? recompute() : ec);
                            }
                        }
                    }
                    else //if (numOfCurves >= 2)
                    {
                        // From here on, m_Tolerance is scaled to the coordinate range.
                        // tempTolerance keeps the old value, which is restored on the way out.
                        var regionTol = realisticTolerance();

                        // Keeps the base real tolerance but uses the visual gap as its point
                        // tolerance; it is used later when testing whether the open paths' extents
                        // hold the pick point.
                        var regionRefineTol = new CommonTol(m_Tolerance.equalReal(), visualGapTol(), visualGapTol());
                        m_Tolerance = new CommonTol(regionTol);

                        var numOfTrimmerPaths = 0;
                        var trimmerExtentsAll = new RegionExtents();
                        IRegionBuilder.Curve pCurve = null;
                        var trimmerPaths = new RegionPathList();

                        // Sorts each curve into one of three groups. Closed paths that hold the
                        // pick point become trimmer paths and narrow the working area. Other
                        // closed paths go to the front of m_PathList. Open paths are extended and
                        // go to its back.
                        for (var cur = curveList.First; cur != null; cur = cur.Next)
                        {
                            pCurve = cur.Value;
                            RegionCurve pEdgeCurve = pCurve.geometry(IRegionBuilder.Curve.Dir.kForward);
                            if (pEdgeCurve == null)
                            {
                                continue;
                            }
                            RegionExtents orthoExtents = pEdgeCurve.getOrthoExtents();
                            // Once one trimmer path exists, curves whose boxes miss the narrowed
                            // area are skipped.
                            if (trimmerPaths.Count() > 0)
                            {
                                if (m_Extents.isDisjoint(orthoExtents, 0))
                                {
                                    continue;
                                }
                            }
                            RegionPoint2D startPoint = new RegionPoint2D();
                            RegionPoint2D endPoint = new RegionPoint2D();
                            if (pEdgeCurve.hasStartPoint(ref startPoint) && pEdgeCurve.hasEndPoint(ref endPoint))
                            {
                                double gap = endPoint.distanceTo(startPoint);
                                // Near-closed curves around the pick point are snapped shut, as in
                                // the single-curve case.
                                if (gap > 0 && gap < 0.001 && orthoExtents.contains(m_PickPoint))
                                {
                                    makeCurveClose(pEdgeCurve);
                                }
                            }
                            RegionInterval interval = new RegionInterval();
                            pEdgeCurve.getInterval(ref interval, false);
                            double lowerBound = interval.lowerBound();
                            double upperBound = interval.upperBound();
                            // Bounds reversed beyond the interval's tolerance reject the whole
                            // input.
                            if (lowerBound > upperBound + interval.tolerance() || upperBound < lowerBound - interval.tolerance())
                            {
                                return IRegionBuilder.ErrorCode.eInvalidInput;
                            }

                            RegionPath pPath = null;
                            try
                            {
                                // Paths are built with the scaled tolerance.
                                pPath = new RegionPath(pCurve, m_Tolerance);
                            }
                            catch
                            {
                                return (IRegionBuilder.ErrorCode.eOutOfMemory);
                            }

                            RegionExtents segmentsExtents = pPath.extents();
                            // Collects every path's extents; with no trimmer paths this becomes
                            // the working area.
                            trimmerExtentsAll.unitedWith(segmentsExtents);
                            if (pPath.isClosed())
                            {
                                setEnableLog(true);

                                if (pPath.classifyPoint(m_PickPoint, m_Tolerance) == RegionPath.PosClass.kInPath)
                                {
                                    // The first closed path around the pick point replaces the
                                    // working extents, and each later one intersects with them.
                                    // The area ends up as the overlap of the boxes of all paths
                                    // around the pick point.
                                    if (!m_bAreaChanged)
                                    {
                                        m_Extents = new RegionExtents(segmentsExtents);
                                        m_bAreaChanged = true;
                                    }
                                    else
                                    {
                                        m_Extents = m_Extents.intersectWith(segmentsExtents);
                                    }
                                    trimmerPaths.push_back(pPath);
                                }
                                else
                                {
                                    setEnableLog(false);
                                    m_PathList.push_front(pPath);
                                }
                            }
                            else
                            {
                                // Open paths are extended at their ends by the visual gap
                                // tolerance before joining the open list.
                                pPath.extendEndPoints(m_VisualGapTol);
                                numOfTrimmerPaths++;
                                m_PathList.push_back(pPath);
                            }
                        }

                        RegionPath regionOuterPath = null;
                        IRegionBuilder.ErrorCode ec = IRegionBuilder.ErrorCode.eNullRegion;
                        var cnt_trimpaths = trimmerPaths.Count();
                        var cnt_copaths = m_PathList.Count();

                        // There are closed paths around the pick point. Paths outside the narrowed
                        // area are dropped, then the trimmer paths are resolved into one outer
                        // loop.
                        if (cnt_trimpaths > 0)
                        {
                            RegionPathList tempPathList = new RegionPathList();
                            var itrm = m_PathList.First;

                            // Removes every path whose box does not touch the narrowed area.
                            while (itrm != null)
                            {
                                var pathRegionCheck = itrm.Value;

                                if (m_Extents.isDisjoint(pathRegionCheck.extents(), 0))
                                {
                                    itrm = m_PathList.erase(itrm);
                                }
                                else
                                {
                                    itrm = itrm.Next;
                                }
                            }

                            cnt_copaths = m_PathList.Count();

                            int howmany = 0;
                            // A single enclosing path is checked for self-crossings. The crossings
                            // are refined with 1e-4, and when any remain, findBoundaries resolves
                            // the loop on that path alone.
                            if (cnt_trimpaths == 1)
                            {
                                regionOuterPath = trimmerPaths.First();
                                trimmerPaths.pop_front();
                                howmany = regionOuterPath.computeSelfIntersections(regionTol);
                                if (howmany != 0)
                                {
                                    howmany = regionOuterPath.refineIntersections(1e-4);
                                    if (howmany > 0)
                                    {
                                        var tempCurvePathList = new RegionPathList();
                                        // The other paths are set aside so findBoundaries sees
                                        // only the outer path.
                                        if (cnt_copaths != 0)
                                        {
                                            tempCurvePathList.SelfCopyOperator(m_PathList);
                                            m_PathList.clear();
                                        }
                                        m_PathList.push_front(regionOuterPath);
                                        m_bAreaChanged = false;
                                        ec = this.findBoundaries(false, false);
                                        // If no loop could be resolved, the original path is
                                        // marked outer, and cnt_copaths is set to 0 so the region
                                        // is built at once without the set-aside paths.
                                        if (ec != IRegionBuilder.ErrorCode.eOk)
                                        {
                                            m_pOuterPath = regionOuterPath;
                                            m_pOuterPath.setPathClass(RegionPath.PathClass.kOuter);
                                            cnt_copaths = 0;
                                        }
                                        m_Extents = (m_pOuterPath).extents();
                                        // No other paths: the region is built from the outer path
                                        // and the closed candidates collected by findBoundaries.
                                        if (cnt_copaths == 0)
                                        {
                                            m_pMainRegion = createRegions(m_pOuterPath, ref m_ClosedPathList, true,
                                                m_IslandDetection == IRegionBuilder.IslandDetection.kIgnore);
                                            if (m_pMainRegion != null)
                                            {
                                                m_pOuterPath = null;
                                                m_ClosedPathList.clear();
                                                if (s_bCheckData == 1)
                                                {
                                                    createRegionEntities(m_pMainRegion);
                                                }
                                                ec = IRegionBuilder.ErrorCode.eOk;
                                            }
                                            else
                                            {
                                                ec = IRegionBuilder.ErrorCode.eNullRegion;
                                            }

                                            return (ec);
                                        }
                                        else
                                        {
                                            // Otherwise the resolved outer path is kept in a
                                            // local, reset(true) clears the working state, and the
                                            // set-aside paths return to m_PathList for clipping
                                            // below.
                                            regionOuterPath = m_pOuterPath;
                                            reset(true);
                                            m_PathList.SelfCopyOperator(tempCurvePathList);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Several enclosing paths: self-crossings are counted and refined
                                // with 1e-4, then crossings between the paths are added.
                                if (trimmerPaths.computeSelfIntersections(regionTol ) > 0)
                                {
                                    howmany = trimmerPaths.refineIntersections(1E-4);
                                }
                                howmany += trimmerPaths.computeIntersections(regionTol);
                                // Crossing trimmer paths: findBoundaries works on them alone to
                                // find the loop around the pick point, with the other paths set
                                // aside.
                                if (howmany > 0)
                                {
                                    var tempCurvePathList = new RegionPathList();
                                    if (cnt_copaths != 0)
                                    {
                                        tempCurvePathList.SelfCopyOperator(m_PathList);
                                    }
                                    m_PathList.SelfCopyOperator(trimmerPaths);
                                    ec = this.findBoundaries(false, false);
                                    if (ec != IRegionBuilder.ErrorCode.eOk)
                                    {
                                        return ec;
                                    }

                                    // The working area becomes the resolved outer path's box.
                                    m_Extents = m_pOuterPath.extents();
                                    if (cnt_copaths == 0)
                                    {
                                        m_pMainRegion = createRegions(m_pOuterPath, ref m_ClosedPathList, true,
                                            m_IslandDetection == IRegionBuilder.IslandDetection.kIgnore);
                                        if (m_pMainRegion != null)
                                        {
                                            m_pOuterPath = null;
                                            m_ClosedPathList.clear();
                                            if (s_bCheckData == 1)
                                            {
                                                createRegionEntities(m_pMainRegion);
                                            }
                                            ec = IRegionBuilder.ErrorCode.eOk;
                                        }
                                        else
                                        {
                                            ec = IRegionBuilder.ErrorCode.eNullRegion;
                                        }

                                        return (ec);
                                    }
                                    else
                                    {
                                        // The outer path is kept locally and taken out of the
                                        // field before reset, and the set-aside paths come back
                                        // for clipping.
                                        regionOuterPath = m_pOuterPath;
                                        m_pOuterPath = null;
                                        reset(true);
                                        m_PathList.SelfCopyOperator(tempCurvePathList);
                                    }
                                }
                                else
                                {
                                    // Trimmer paths that do not cross: findPath picks one by the
                                    // working extents and the rest are deleted. When
                                    // refineClosedPath succeeds, the area becomes the path's box
                                    // and the pieces it produced join m_PathList.
                                    regionOuterPath = trimmerPaths.findPath(m_Extents, regionTol);
                                    if (regionOuterPath != null)
                                    {
                                        trimmerPaths.deleteAllPaths(regionOuterPath);
                                        RegionPathList tempCurvePathList = new RegionPathList();
                                        if (regionOuterPath.refineClosedPath(m_PickPoint, regionTol, ref tempCurvePathList))
                                        {
                                            m_Extents = (regionOuterPath).extents();
                                            m_PathList.append(tempCurvePathList);
                                        }
                                    }
                                    // With no other paths, the chosen path becomes the region
                                    // directly.
                                    if (cnt_copaths == 0)
                                    {
                                        m_pMainRegion = new RegionRegion(regionOuterPath, null);
                                        if (s_bCheckData == 1)
                                        {
                                            createRegionEntities(m_pMainRegion);
                                        }

                                        return (m_pMainRegion != null) ? IRegionBuilder.ErrorCode.eOk : IRegionBuilder.ErrorCode.eNullRegion;
                                    }
                                }
                            }
                            // Clipping stage: the outer loop is known and the remaining paths are
                            // clipped against it.
                            if (regionOuterPath != null)
                            {
                                m_Extents = (regionOuterPath).extents();
                                // Swelled by the point tolerance so paths touching the boundary
                                // are kept.
                                m_Extents.swell(m_Tolerance.equalPoint());
                                if (cnt_copaths > 0)
                                {
                                    // clip writes the relevant pieces into tempPathList;
                                    // intrstedIND is true when it returns a positive count.
                                    bool intrstedIND = regionOuterPath.clip(ref m_PathList, m_IslandDetection, ref tempPathList, regionTol ) > 0;
                                    if (tempPathList.Count() > 0)
                                    {
                                        // The pieces are intersected with each other and with
                                        // themselves, then they replace m_PathList.
                                        tempPathList.computeIntersections(regionTol);
                                        tempPathList.computeSelfIntersections(regionTol );

                                        m_PathList.SelfCopyOperator(tempPathList);
                                        tempPathList.clear();
                                        // Without crossings, the outer path is kept. It is marked
                                        // kOuter when no pieces remain or their extents miss the
                                        // pick point; kIgnore then finishes with the outer loop
                                        // alone.
                                        if (!intrstedIND)
                                        {
                                            m_bAreaChanged = false;
                                            m_pOuterPath = regionOuterPath;
                                            if (m_PathList.Count() != 0)
                                            {
                                                if (!m_PathList.extents().contains(m_PickPoint, regionRefineTol.equalPoint()))
                                                {
                                                    m_pOuterPath.setPathClass(RegionPath.PathClass.kOuter);
                                                }
                                            }
                                            else
                                            {
                                                m_pOuterPath.setPathClass(RegionPath.PathClass.kOuter);
                                            }

                                            if (m_IslandDetection == IRegionBuilder.IslandDetection.kIgnore)
                                            {
                                                m_PathList.deleteAllPaths(null);
                                                m_pMainRegion = new RegionRegion(m_pOuterPath, null);
                                                if (s_bCheckData == 1)
                                                {
                                                    createRegionEntities(m_pMainRegion);
                                                }
                                                return (IRegionBuilder.ErrorCode.eOk);
                                            }
                                        }
                                        else
                                        {
                                            // With crossings, the outer path joins the pieces so
                                            // extractRegions can split it together with them.
                                            m_PathList.push_front(regionOuterPath);
                                        }
                                        regionOuterPath = null;
                                        // extractRegions builds m_pMainRegion itself; its result
                                        // code becomes ec.
                                        ec = extractRegions(false);
                                        if (ec == IRegionBuilder.ErrorCode.eOk && m_pOuterPath != null)
                                        {
                                            m_pMainRegion = new RegionRegion(m_pOuterPath, null);
                                            if (s_bCheckData == 1)
                                            {
                                                createRegionEntities(m_pMainRegion);
                                            }
                                            ec = IRegionBuilder.ErrorCode.eOk;
                                        }
                                    }
                                    else
                                    {
                                        // Clipping left no pieces, so the outer loop alone forms
                                        // the region.
                                        m_pMainRegion = new RegionRegion(regionOuterPath, null);
                                        if (s_bCheckData == 1)
                                        {
                                            createRegionEntities(m_pMainRegion);
                                        }
                                        ec = IRegionBuilder.ErrorCode.eOk;
                                    }
                                }
                                else
                                {
                                    // No other paths existed, so the outer loop forms the region.
                                    m_pOuterPath = regionOuterPath;
                                    m_pMainRegion = new RegionRegion(regionOuterPath, null);
                                    if (s_bCheckData == 1)
                                    {
                                        createRegionEntities(m_pMainRegion);
                                    }
                                    ec = IRegionBuilder.ErrorCode.eOk;
                                }
                            }
                            else
                            {
                                // No outer loop was found. With a gap tolerance, recompute
                                // retries; it returns eBackupDataNotFound when no backup was
                                // taken.
                                return ((maxGapDistance() > 0.0) ? recompute() : IRegionBuilder.ErrorCode.eNullRegion);
                            }
                        }
                        else
                        {
                            // No closed path holds the pick point, so the whole input area is
                            // used. Every path is intersected and extractRegions runs the full
                            // search, taking a backup when a gap tolerance exists. A failure
                            // retries through recompute when a gap tolerance exists.
                            m_ExtentsBackup = new RegionExtents(trimmerExtentsAll);
                            m_Extents = new RegionExtents(trimmerExtentsAll);
                            m_PathList.computeIntersections(regionTol);
                            m_PathList.computeSelfIntersections(regionTol);
                            ec = extractRegions((maxGapDistance() > 0.0));
                            if (ec != IRegionBuilder.ErrorCode.eOk)
                            {
                                return ((maxGapDistance() > 0.0) ? recompute() : ec);
                            }
                        }
                    }
                }
                // Branches that reach here with a region make the builder's extents the region's.
                if (m_pMainRegion != null)
                {
                    m_Extents = m_pMainRegion.extents();
                    return (IRegionBuilder.ErrorCode.eOk);
                }
                else
                {
                    // Without a region the stored code is returned; it stays eOk when no helper
                    // recorded a failure.
                    return (m_eErrorCode);
                }
            }
            catch
            {
                // Any exception records eUnknownError unless an earlier failure is already stored.
                setErrorCode(IRegionBuilder.ErrorCode.eUnknownError);
                return (m_eErrorCode);
            }
            finally
            {
                // Runs on every exit, the early returns included.
                m_Tolerance = tempTolerance;
            }
        }

        /// <summary>
        /// Builds regions from all closed loops, without a pick point. Closed input paths, plus
        /// loops chained from open paths, are sorted by size. The first becomes the main region,
        /// and each later loop becomes an island of the regions enclosing it or a new region. Open
        /// paths that never closed are handed back through openPaths.
        /// </summary>
        public virtual IRegionBuilder.ErrorCode computeRegions(IRegionBuilder.CurvePtrList inputCurves, IRegionBuilder.IslandDetection islandDetection, ref CommonArray<IRegionBuilder.Path> openPaths, bool bSeparate)
        {
            Console.WriteLine("computeRegions 2");

            m_eErrorCode = IRegionBuilder.ErrorCode.eOk;
            m_IslandDetection = islandDetection;
            // reset(false) keeps any backups.
            reset(false);

            try
            {
                m_Operation = Operation.kCreateRegion;
                m_bPickPointSpecified = false;

                RegionPath pPath = null;
                foreach (var cur in inputCurves)
                {
                    var pCurve = cur;
                    // Curves without geometry are skipped.
                    if (pCurve.geometry() == null)
                    {
                        continue;
                    }

                    try
                    {
                        pPath = new RegionPath(pCurve, m_Tolerance);
                    }
                    catch
                    {
                        return (IRegionBuilder.ErrorCode.eOutOfMemory);
                    }

                    if (pPath.isClosed())
                    {
                        m_ClosedPathList.push_back(pPath);
                    }
                    else
                    {
                        m_PathList.push_back(pPath);
                    }
                }

                if (m_PathList.Count() != 0)
                {
                    RegionPathList tempClosedPathList = new RegionPathList();
                    // Open paths that chain into loops add those loops to the closed list; the
                    // rest stay in m_PathList.
                    m_PathList.createClosedPaths(ref tempClosedPathList, m_Tolerance);
                    if (tempClosedPathList.Count() != 0)
                    {
                        m_ClosedPathList.append(tempClosedPathList);
                    }
                }

                var cnt = m_ClosedPathList.Count();
                if (cnt == 0)
                {
                    return (IRegionBuilder.ErrorCode.eInvalidInput);
                }

                // After sorting by size, the first loop becomes the main region's outer boundary.
                if (cnt > 1)
                {
                    m_ClosedPathList.sortBasedOnSize();
                }

                pPath = m_ClosedPathList.First();
                m_ClosedPathList.pop_front();
                m_pMainRegion = new RegionRegion(pPath, null);

                while (m_ClosedPathList.Count() != 0)
                {
                    pPath = m_ClosedPathList.First();
                    m_ClosedPathList.pop_front();

                    // Collects every existing region whose outer boundary encloses the loop,
                    // starting with the main region.
                    CommonArray<RegionRegion> enclosingRegions = new CommonArray<RegionRegion>();
                    if (m_pMainRegion.outerBoundary().isEnclosing(pPath, null))
                    {
                        enclosingRegions.append(m_pMainRegion);
                        // With kIgnore, a loop inside the main region is dropped.
                        if (islandDetection == IRegionBuilder.IslandDetection.kIgnore)
                        {
                            continue;
                        }
                    }
                    var islandFound = false;
                    for (var i = 0; i < m_RegionList.Count(); i++)
                    {
                        var pRegion = m_RegionList[i];
                        if (pRegion != null && pRegion.outerBoundary().isEnclosing(pPath))
                        {
                            enclosingRegions.append(pRegion);
                            // With kIgnore, a loop inside any extra region is dropped too.
                            if (islandDetection == IRegionBuilder.IslandDetection.kIgnore)
                            {
                                islandFound = true;
                            }
                        }
                    }

                    if (!islandFound)
                    {
                        // Inside several regions: with bSeparate, copies of the loop become inner
                        // loops of every enclosing region from the second one on; without it, the
                        // loop becomes its own region.
                        if (enclosingRegions.Count() > 1)
                        {
                            if (bSeparate)
                            {
                                for (var i = 1; i < enclosingRegions.Count(); i++)
                                {
                                    var pathSegments = new RegionSegList();
                                    pPath.copySegments(ref pathSegments);

                                    enclosingRegions[i].addLoop(new RegionPath(pathSegments, true, RegionPath.PathClass.kInner), m_IslandDetection != IRegionBuilder.IslandDetection.kIgnore);
                                }
                            }
                            else
                            {
                                m_RegionList.AddLast(new RegionRegion(pPath, null));
                            }
                        }
                        else if (enclosingRegions.Count() == 1)
                        {
                            // Inside exactly one region, the loop becomes that region's island; a
                            // loop the region refuses is dropped.
                            if (!enclosingRegions.First().addLoop(pPath, m_IslandDetection != IRegionBuilder.IslandDetection.kIgnore))
                            {
                                pPath = null;
                            }
                        }
                        else
                        {
                            // A loop enclosed by no region starts a new one.
                            m_RegionList.AddLast(new RegionRegion(pPath, null));
                        }
                    }
                }

                // Open paths left over are given to the caller when openPaths is provided.
                if (openPaths != null && m_PathList.Count() != 0)
                {
                    for (var cur = m_PathList.First; cur != null; cur = cur.Next)
                    {
                        openPaths.AddLast(cur.Value);
                    }

                }
            }
            catch
            {
                // Any exception ends with eGeneralModelingFailures; regions already built are
                // kept.
                m_eErrorCode = IRegionBuilder.ErrorCode.eGeneralModelingFailures;
            }

            return (m_eErrorCode);
        }

        /// <summary>
        /// Runs the full search on paths the caller already built, with range as the working area.
        /// The caller's list object itself becomes m_PathList, so the search changes it.
        /// </summary>
        public IRegionBuilder.ErrorCode computeRegions(RegionPathList pathList,
            Point2d point, IRegionBuilder.IslandDetection islandDetection,
            Box2 range = null, Matrix3 normalizationMatrix = null)
        {
            m_eErrorCode = IRegionBuilder.ErrorCode.eOk;

            try
            {
                reset(true);
                m_Operation = Operation.kCreateRegion;
                m_PathList = pathList;
                m_Extents = new RegionExtents(range);
                m_PickPoint = (RegionPoint2D)point;
                m_bPickPointSpecified = true;
                m_IslandDetection = islandDetection;
                if (normalizationMatrix != null)
                {
                    m_NormalizationMatrix = (RegionMatrix2D)normalizationMatrix.Invert();
                }

                return extractRegions(false);
            }
            catch
            {
                m_eErrorCode = IRegionBuilder.ErrorCode.eUnknownError;
            }

            return (m_eErrorCode);
        }

        /// <summary>
        /// Cuts the hatch around pickPoint with cuttingCurves and writes the result back. The outer
        /// loop holding pickPoint and the loops it encloses are rebuilt as a region, seeded by a
        /// hatch seed point inside that loop when one exists. The region is trimmed, then the
        /// hatch's outer loop is replaced and inner loops are appended as needed.
        /// </summary>
        public virtual IRegionBuilder.ErrorCode trimHatch(DbHatch pHatch, ref IRegionBuilder.CurvePtrList cuttingCurves, Point2d pickPoint)
        {
            // A null hatch is rejected before anything else is read.
            if (pHatch == null)
            {
                return (IRegionBuilder.ErrorCode.eInvalidInput);
            }

            var cuttingCurveCount = cuttingCurves.Count();

            CommonArray<int> pathIndexArray = new CommonArray<int>();
            CommonArray<Curve2d> externalLoops = new CommonArray<Curve2d>();
            CommonArray<Curve2d> internalLoops = new CommonArray<Curve2d>();
            //获取外环
            getHatchLoops(pHatch, true, ref externalLoops, ref pathIndexArray);

            var externalLoopCurveCount = externalLoops.Count();

            IRegionBuilder.Curve hatchExternalLoop = null;
            int nTrimmedLoopIndex = 0, expLoopIndex = 0;
            bool bSeedPointUsed = false;
            var seedPoint = new Point2d();

            // Each outer loop is taken off the list. The first one containing pickPoint becomes
            // the loop to trim, with its hatch index kept in expLoopIndex; all others go to
            // internalLoops. nTrimmedLoopIndex walks the index array in step.
            var curs = externalLoops.First;
            while (curs != null)
            {
                var spLoopCurve = curs.Value;
                curs = externalLoops.erase(curs);
                int curIndex = pathIndexArray[nTrimmedLoopIndex++];

                if (hatchExternalLoop == null && isPointInsideCurve(spLoopCurve, pickPoint))
                {
                    // The first seed point inside that loop, if any, becomes the restore seed.
                    for (int i = 0; i < pHatch.numSeedPoints(); i++)
                    {
                        if (isPointInsideCurve(spLoopCurve, pHatch.getSeedPointAt(i)))
                        {
                            seedPoint = pHatch.getSeedPointAt(i);
                            bSeedPointUsed = true;
                            break;
                        }
                    }
                    hatchExternalLoop = new HatchTools.CmCurve(null, spLoopCurve, false);
                    expLoopIndex = curIndex;
                }
                else
                {
                    internalLoops.append(spLoopCurve);
                }
            }

            var cuttingLoopCurveList = new IRegionBuilder.CurvePtrList();
            if (hatchExternalLoop != null)
            {
                //在内环容器shuzu中找

                getHatchLoops(pHatch, false, ref externalLoops, ref pathIndexArray);

                // The non-outer loops were appended to the index array after the outer ones. Loops
                // enclosed by the chosen outer loop become cutting loops for the restore, and the
                // rest are set aside.
                curs = externalLoops.First;
                while (curs != null)
                {
                    var spLoopCurve = curs.Value;
                    curs = externalLoops.erase(curs);

                    if (hatchExternalLoop.encloses(spLoopCurve))
                    {
                        cuttingLoopCurveList.push_back(new HatchTools.CmCurve(null, spLoopCurve, false));
                    }
                    else
                    {
                        internalLoops.append(spLoopCurve);
                    }
                }

                // The outer loop goes first; the path-based restore picks the loop whose extents
                // match the whole list's extents as the outer loop.
                cuttingLoopCurveList.push_front(hatchExternalLoop);
            }
            else
            {
                // No outer loop contains pickPoint.
                return IRegionBuilder.ErrorCode.eInvalidInput;
            }

            IRegionBuilder.ErrorCode ec;

            if (bSeedPointUsed)
            {
                ec = restoreRegions(cuttingLoopCurveList, seedPoint);
            }
            else
            {
                ec = restoreRegions(cuttingLoopCurveList);
            }

            if (ec == IRegionBuilder.ErrorCode.eOk)
            {
                var bOuterBoundaryChanged = false;
                // The outer loop count lets trimRegions report an outer change when the cut misses
                // the region but the hatch has several outer loops.
                ec = this.trimRegions(cuttingCurves, pickPoint, externalLoopCurveCount, ref bOuterBoundaryChanged);
                if (ec == IRegionBuilder.ErrorCode.eOk)
                {
                    // The same value is passed for every loop inserted or appended below.
                    var layerIndex = 5;
                    CommonArray<ObjectID> outerObjectsIds = new CommonArray<ObjectID>();
                    // When the outer boundary changed, the old outer loop is removed; on
                    // associative hatches its object ids are saved first.
                    if (bOuterBoundaryChanged == true)
                    {
                        if (pHatch.associative())
                        {
                            pHatch.getAssocObjIdsAt(expLoopIndex, ref outerObjectsIds);
                        }

                        pHatch.removeLoopAt(expLoopIndex);
                    }

                    // Writes every outer region back: changed outer boundaries replace the removed
                    // loop, and inner boundaries are appended.
                    if (numOfOuterRegions() > 0)
                    {
                        IRegionBuilder.Region pOuterRegion = null;
                        for (var i = 0; i < numOfOuterRegions(); i++)
                        {
                            pOuterRegion = getOuterRegion(i);
                            if (pOuterRegion == null)
                            {
                                ec = IRegionBuilder.ErrorCode.eNullRegion;
                                return (ec);
                            }

                            int numOfLoops = pOuterRegion.numOfBoundaries();
                            CommonArray<IRegionBuilder.Segment> boundaryCurves = new CommonArray<IRegionBuilder.Segment>();

                            // Only regions whose outer boundary changed insert a loop at
                            // expLoopIndex. boundaryToEdgeArray also gathers the ids of non-bridge
                            // source curves for associativity.
                            if (pOuterRegion.isOuterBoundaryChanged())
                            {
                                pOuterRegion.getOuterBoundary(ref boundaryCurves);
                                CommonArray<Curve2d> edgeArray = new CommonArray<Curve2d>();
                                CommonArray<ObjectID> associatedObjsId = new CommonArray<ObjectID>();
                                if (boundaryToEdgeArray(boundaryCurves, ref edgeArray, ref associatedObjsId))
                                {
                                    if (pHatch.associative())
                                    {
                                        if (outerObjectsIds.Count() > 0)
                                        {
                                            CommonArray<Curve2d> unTrimmedArray;
                                            Box2 loopExtents;

                                            var foundIndex = -1;
                                            for (var j = 0; j < associatedObjsId.Count(); j++)
                                            {
                                                if (outerObjectsIds.find(associatedObjsId[j], ref foundIndex))
                                                {
                                                    outerObjectsIds.removeAt(foundIndex);
                                                }
                                            }
                                            unTrimmedArray = new CommonArray<Curve2d>(edgeArray.Count());
                                            edgeArrayToSimpleCurveArray(edgeArray, ref unTrimmedArray);
                                            loopExtents = new Box2(null, null);
                                            for (var k = 0; k < unTrimmedArray.Count(); k++)
                                            {
                                                RegionUtil.ExpandBox(ref loopExtents, RegionUtil.getGeomExtents(unTrimmedArray[k]));
                                            }
                                        }
                                        // The new outer loop takes the removed loop's place and,
                                        // when ids were gathered, its associations.
                                        pHatch.insertLoopAt(expLoopIndex, layerIndex, ref edgeArray);
                                        if (associatedObjsId.Count() > 0)
                                        {
                                            pHatch.setAssocObjIdsAt(expLoopIndex, associatedObjsId);
                                        }
                                    }
                                    else
                                    {
                                        pHatch.insertLoopAt(expLoopIndex, layerIndex, ref edgeArray);
                                    }
                                }
                            }

                            if (pOuterRegion.numOfInnerBoundaries() > 0 )
                            {
                                // Each inner boundary becomes the hatch's new last loop, so its
                                // associations are set at numLoops() - 1.
                                for (var j = 0; j < pOuterRegion.numOfInnerBoundaries(); j++)
                                {
                                    pOuterRegion.getInnerBoundary(j, ref boundaryCurves);
                                    CommonArray<Curve2d> insertedLoopCurves = new CommonArray<Curve2d>();
                                    CommonArray<ObjectID> associatedObjsId = new CommonArray<ObjectID>();
                                    if (boundaryToEdgeArray(boundaryCurves, ref insertedLoopCurves, ref associatedObjsId))
                                    {
                                        pHatch.appendLoop(layerIndex, ref insertedLoopCurves);

                                        if (pHatch.associative() && associatedObjsId.Count() > 0)
                                        {
                                            pHatch.setAssocObjIdsAt(pHatch.numLoops() - 1, associatedObjsId);
                                        }
                                    }
                                }
                            }
                        }
                        // Success after writing back; with no outer regions, the code from
                        // trimRegions falls through below.
                        return (IRegionBuilder.ErrorCode.eOk);
                    }
                }
            }
            return (ec);
        }

        /// <summary>
        /// Index 0 is the main region, and 1..n map to m_RegionList[0..n-1]; anything else gives
        /// null. For example, with two extra regions, i = 2 returns m_RegionList[1] and i = 3
        /// returns null.
        /// </summary>
        public virtual IRegionBuilder.Region getOuterRegion(int i)
        {
            if (i == 0)
            {
                return (m_pMainRegion);
            }
            else if (i > 0 && i < (m_RegionList.Count() + 1))
            {
                return (m_RegionList[i - 1]);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Counts the main region plus the extras, or 0 whenever the main region is null, even if
        /// extras exist.
        /// </summary>
        public virtual int numOfOuterRegions()
        {
            if (m_pMainRegion == null)
            {
                return 0;
            }
            else
            {
                return m_RegionList.Count() + 1;
            }
        }

        public virtual new RegionObject.ClassType type() { return RegionObject.ClassType.kRegionBuilder; }

        /// <summary>
        /// Drops results, working lists and backups.
        /// </summary>
        public virtual void clear()
        {
            reset(true);
        }

        public void setPickPoint(RegionPoint2D point)
        {
            m_PickPoint = point;
        }

        public RegionPoint2D pickPoint() { return (m_PickPoint); }

        public virtual Point2d getPickPoint() { return (Point2d)(m_PickPoint); }

        public bool pickPointSpecified() { return (m_bPickPointSpecified); }

        /// <summary>
        /// Stores and returns new CommonTol objects built from the argument or field, never the
        /// same instance.
        /// </summary>
        public void setTolerance(CommonTol tol) { m_Tolerance = new CommonTol(tol); }

        public CommonTol tolerance() { return new CommonTol(m_Tolerance); }

        public double visualGapTol() { return (m_VisualGapTol); }

        public void setNumOfVertices(int numOfVertices) { m_NumOfVertices = numOfVertices; }

        public int numOfVertices() { return (m_NumOfVertices); }

        /// <summary>
        /// Keeps the first failure: once the code is not eOk, later calls change nothing until an
        /// entry point sets it back to eOk.
        /// </summary>
        public void setErrorCode(IRegionBuilder.ErrorCode errorCode)
        {
            if (m_eErrorCode == IRegionBuilder.ErrorCode.eOk)
                m_eErrorCode = errorCode;
        }

        public IRegionBuilder.ErrorCode errorCode() { return (m_eErrorCode); }

        /// <summary>
        /// Returns a new extents object, so callers cannot resize the working area through it.
        /// </summary>
        public RegionExtents extents() { return new RegionExtents(m_Extents); }

        public RegionPath isOuterPathFound() { return (m_pOuterPath); }

        public RegionMatrix2D normalizationMatrix() { return m_NormalizationMatrix; }

        /// <summary>
        /// Always reports that no cancellation was requested.
        /// </summary>
        public static bool userBreak()
        {
            return (false);
        }

        public static int checkData() { return (s_bCheckData); }

        public void setDebugMode(bool bOn)
        {
        }

        public bool isDebugMode()
        {
            return (false);
        }

        public bool isGreedySearching() { return m_bGreedySearchForGaps; }

        public Operation operation() { return (m_Operation); }

        public virtual double pixelDensityPerUnitSquare() { return (this.m_PixelDensityPerUnitSquare); }

        /// <summary>
        /// Larger of the visual and user gap tolerances, e.g. 0.004 and 0.01 give 0.01. A positive
        /// value makes computeRegions take backups and retry through recompute.
        /// </summary>
        public double maxGapDistance() { return (Math.Max(m_VisualGapTol, m_HPGAPTOL)); }

        public void setRemovePathFromLists(bool bRemoveFromList) { m_bRemovePathFromLists = bRemoveFromList; }

        /// <summary>
        /// Records two points that should meet; coverGaps later merges or bridges them.
        /// </summary>
        public void addUnmatchedPoints(RegionPoint2D point1, RegionPoint2D point2) { var line = new RegionLineSeg(point1, point2); m_UnmatchedPoints.append(line); }

        public static void setEnableLog(bool bEnable) { s_bEnableLog = bEnable; }

        public static bool enableLog() { return (s_bEnableLog); }

        public static void writeToLog(string message, bool bNewLine = true) 
        { 
        }

        public static void writeToLog(string name, double value, bool bNewLine = true)
        {
        }

        public static void writeToLog(string name, int value, bool bNewLine = true)
        {
        }

        public static void writeToLog(string name, RegionPoint2D point, bool bNewLine = true)
        {
        }

        public static void writeToLog(string name, RegionExtents ext, bool bNewLine = true)
        {
        }

        public static int findDeletedPathId(object p)
        {
            return (-1);
        }

        public static int findDeletedSegmentId(object p)
        {
            return (-1);
        }

        public static int findDeletedVertexId(object p)
        {
            return (-1);
        }

        public static int findDeletedCovertexId(object p)
        {
            return (-1);
        }

        public static bool addToDeletedPathList(object pPath, ref int foundDeletedPathId)
        {
            return false;
        }

        public static bool addToDeletedSegmentList(object pSegment, ref int foundDeletedSegmentId)
        {
            return false;
        }

        public static bool addToDeletedVertexList(object pVertex, ref int foundDeletedVertexId)
        {
            return false;
        }

        public static bool addToDeletedCovertexList(object pVertex, ref int foundDeletedCovertexId)
        {
            return false;
        }

        /// <summary>
        /// Attaches a bounded path to a vertex unless the vertex already holds it, or holds a path
        /// to the same end vertex that fully overlaps it. The path's own end vertex is checked the
        /// same way for paths back to this vertex, so a duplicate running the other way is refused
        /// too.
        /// </summary>
        private bool addPathToVertex(RegionPath pPath, RegionVertex pVertex)
        {
            // Unbounded or null paths are never attached.
            if (pPath == null || !pPath.isBounded())
            {
                return false;
            }

            RegionPath pExistingPath = null;
            var pPaths = new LinkedList<RegionPath>();

            pVertex.getPaths(ref pPaths);
            for (var cur = pPaths.First; cur != null; cur = cur.Next)
            {
                pExistingPath = cur.Value;
                if (pPath == pExistingPath)
                {
                    return false;
                }
                else if (pExistingPath.endVertex() == pPath.endVertex()
                    && pPath.isFullOverlapWith(pExistingPath, m_Tolerance))
                {
                    return false;
                }
            }

            if (pPath.endVertex() != null && pPath.endVertex() != pVertex)
            {
                var pPathsOfEndVertex = new LinkedList<RegionPath>();
                pPath.endVertex().getPaths(ref pPathsOfEndVertex);
                for (var cur = pPathsOfEndVertex.First; cur != null; cur = cur.Next)
                {
                    pExistingPath = cur.Value;
                    if (pPath == pExistingPath)
                    {
                        return false;
                    }
                    else if (pExistingPath.endVertex() == pVertex
                       && pPath.isFullOverlapWith(pExistingPath, m_Tolerance))
                    {
                        return false;
                    }
                }
            }
            return pVertex.attachPath(pPath, true);
        }

        /// <summary>
        /// Removes a path from both lists and releases it and its partner from their start
        /// vertices; end vertices are only cleared on the paths. The caller's reference is null
        /// afterwards.
        /// </summary>
        private void deletePath(ref RegionPath pPath)
        {
            if (pPath != null)
            {
                if (m_PathList.Count() != 0)
                {
                    m_PathList.remove(pPath);
                }
                if (m_ClosedPathList.Count() != 0)
                {
                    m_ClosedPathList.remove(pPath);
                }

                if (pPath.startVertex() != null)
                {
                    pPath.startVertex().releasePath(pPath);
                    pPath.setStartVertex(null);
                }

                if (pPath.endVertex() != null)
                {
                    pPath.setEndVertex(null);
                }

                // List removal through removePathFromLists is paused while the partner is
                // unhooked, then switched back on.
                this.m_bRemovePathFromLists = false;
                try
                {
                    var pPartner = pPath.partner();
                    if (pPartner != null)
                    {
                        if (pPartner.startVertex() != null)
                        {
                            pPartner.startVertex().releasePath(pPartner);
                            pPartner.setStartVertex(null);
                        }
                        if (pPartner.endVertex() != null)
                        {
                            pPartner.setEndVertex(null);
                        }

                        pPartner = null;
                    }
                    pPath = null;
                }
                catch
                {

                }

                m_bRemovePathFromLists = true;

                pPath = null;
            }
        }

        private int removePathFromLists(RegionPath pPath)
        {
            int foundId = -1;
            // Does nothing while list removal is paused or the path is null.
            if (pPath != null && m_bRemovePathFromLists)
            {
                var cnt = m_PathList.Count();
                if (cnt != 0)
                {
                    m_PathList.remove(pPath);
                    if (cnt < m_PathList.Count())
                    {
                        foundId = pPath.identity();
                    }
                }
                cnt = m_ClosedPathList.Count();
                if (cnt != 0)
                {
                    m_ClosedPathList.remove(pPath);
                    if (cnt < m_PathList.Count())
                    {
                        foundId = pPath.identity();
                    }
                }
            }
            return foundId;
        }

        /// <summary>
        /// Gives every path on every vertex a partner through createPartner. A path whose partner
        /// would overlap an existing path is released from its vertex and removed from the open
        /// list. Other failures go into the sticky error code. The value returned is the last
        /// createPartner result, or eOk when none was called.
        /// </summary>
        private IRegionBuilder.ErrorCode createPathPartners()
        {
            // No vertices means nothing to pair.
            if (m_pVertices == null || m_pVertices.Count() == 0)
            {
                return IRegionBuilder.ErrorCode.eNullVertex;
            }

            IRegionBuilder.ErrorCode ec = IRegionBuilder.ErrorCode.eOk;

            for (var cur = m_pVertices.First; cur != null; cur = cur.Next)
            {
                RegionVertex pVertex = cur.Value;
                var pPaths = new LinkedList<RegionPath>();

                pVertex.getPaths(ref pPaths);
                for (var curs = pPaths.First; curs != null; curs = curs.Next)
                {
                    RegionPath pPath = curs.Value;
                    if (pPath == null)
                    {
                        setErrorCode(IRegionBuilder.ErrorCode.eNullPath);
                    }
                    else if (pPath.partner() == null)
                    {
                        ec = pPath.createPartner(pPath.tolerance());
                        if (ec == IRegionBuilder.ErrorCode.eOverlapPath)
                        {
                            pVertex.releasePath(pPath);
                            if (m_PathList.Count() != 0)
                            {
                                m_PathList.remove(pPath);
                            }
                        }
                        else if (ec == IRegionBuilder.ErrorCode.eOk)
                        {
                            var pPartner = pPath.partner();
                        }
                        else
                        {
                            setErrorCode(ec);
                        }
                    }
                }
            }
            return ec;
        }

        /// <summary>
        /// Scales the base real tolerance by the largest absolute coordinate of the working
        /// extents. For example, extents reaching x = -2000 with a base of 1e-10 give equalReal
        /// 2e-7 and equalPoint 2e-7 × √3 ≈ 3.5e-7, raised to the floor of 1e-6. When every
        /// coordinate is within ±1, a default CommonTol is returned.
        /// </summary>
        private CommonTol realisticTolerance()
        {
            var tol = new CommonTol();
            double maxCoordinateValue = Math.Max(m_Extents.maxPoint().x, m_Extents.maxPoint().y);
            double minCoordinateValue = Math.Max(-m_Extents.minPoint().x, -m_Extents.minPoint().y);
            if (minCoordinateValue > maxCoordinateValue)
            {
                maxCoordinateValue = minCoordinateValue;
            }
            if (maxCoordinateValue < 1.0)
            {
                maxCoordinateValue = 1.0;
            }

            if (maxCoordinateValue > 1.0)
            {
                double currTolerance = maxCoordinateValue * m_Tolerance.equalReal();
                tol.setEqualReal(currTolerance);
                currTolerance *= Math.Sqrt(3.0);
                if (currTolerance < 0.000001)
                    currTolerance = 0.000001;
                tol.setEqualPoint(currTolerance);
            }
            return tol;
        }

        /// <summary>
        /// Empties m_PathList and sorts out its paths. Closed paths holding the pick point compete
        /// for outer path, and other closed paths become island candidates. Open paths with both
        /// ends in the working area are attached to vertices at their ends. The attached paths then
        /// refill m_PathList.
        /// </summary>
        private IRegionBuilder.ErrorCode createVertices(CommonTol tolerance = null)
        {
            // The vertex list covers the extents of the paths' end points.
            RegionExtents pathExtents = m_PathList.getVertexExtents();
            m_pVertices = new RegionVertexList(pathExtents, null);

            // An explicit tolerance replaces the working one for lookups and tests.
            CommonTol aTol = new CommonTol(m_Tolerance);
            if (tolerance != null)
            {
                aTol = tolerance;
            }
            
            RegionPath pPath = null;

            try
            {
                RegionPoint2D startPoint = new RegionPoint2D();
                RegionPoint2D endPoint = new RegionPoint2D();
                RegionVertex pStartVertex = null;
                RegionVertex pEndVertex = null;
                RegionPathList tempPathList = new RegionPathList();
                while (m_PathList.Count() != 0)
                {
                    pPath = m_PathList.First();
                    m_PathList.pop_front();
                    pPath.getEndPoints(ref startPoint, ref endPoint);
                    if (pPath.isClosed())
                    {
                        if (pPath.classifyPoint(this.pickPoint(), aTol) == RegionPath.PosClass.kInPath)
                        {
                            // A loop enclosed by the current outer path replaces it and narrows
                            // the working area; otherwise the new loop is dropped.
                            if (m_pOuterPath != null)
                            {
                                if (m_pOuterPath.isEnclosing(pPath, aTol))
                                {
                                    m_pOuterPath = pPath;
                                    m_Extents = (m_pOuterPath).extents();
                                }
                                else
                                {
                                    pPath = null;
                                }
                            }
                            else
                            {
                                m_pOuterPath = pPath;
                                m_Extents = (m_pOuterPath).extents();
                            }
                        }
                        else
                        {
                            m_ClosedPathList.push_back(pPath);
                        }
                    }
                    else
                    {
                        double gap = startPoint.distanceTo(endPoint);
                        // Open paths with an end outside the working area are dropped.
                        if (!m_Extents.contains(startPoint, aTol.equalPoint()) || !m_Extents.contains(endPoint, aTol.equalPoint()))
                        {
                            pPath = null;
                        }
                        else
                        {
                            try
                            {
                                // The end vertex is looked up first. A lookup exception drops the
                                // path with eUnknownError, and a null vertex records eNullVertex
                                // without attaching the path.
                                pEndVertex = getVertex(endPoint, aTol);
                            }
                            catch
                            {
                                if (pEndVertex != null)
                                {
                                    m_pVertices.remove(pEndVertex);
                                    pEndVertex.release(false);
                                }
                                setErrorCode(IRegionBuilder.ErrorCode.eUnknownError);
                                continue;
                            }
                            if (pEndVertex == null)
                            {
                                setErrorCode(IRegionBuilder.ErrorCode.eNullVertex);
                            }
                            else
                            {
                                try
                                {
                                    pStartVertex = getVertex(startPoint, aTol);
                                }
                                catch
                                {
                                    if (pStartVertex != null)
                                    {
                                        m_pVertices.remove(pStartVertex);
                                        pStartVertex.release(false);
                                    }
                                    setErrorCode(IRegionBuilder.ErrorCode.eUnknownError);
                                    continue;
                                }
                                // A path whose two ends land on one vertex is dropped.
                                if (pStartVertex == pEndVertex)
                                {
                                    pPath = null;
                                }
                                else if (pStartVertex == null)
                                {
                                    setErrorCode(IRegionBuilder.ErrorCode.eNullVertex);
                                }
                                else
                                {
                                    bool bSameGeometry = false;
                                    var pPathsAtStartVertex = new LinkedList<RegionPath>();

                                    // Looks for paths already joining the two vertices in either
                                    // direction; a full overlap with one of them marks this path
                                    // as a duplicate, which is dropped.
                                    if (pStartVertex.findPaths(pEndVertex, ref pPathsAtStartVertex)
                                        || pEndVertex.findPaths(pStartVertex, ref pPathsAtStartVertex))
                                    {
                                        for (var curs = pPathsAtStartVertex.First; curs != null; curs = curs.Next)
                                        {
                                            var pPathAtSV = curs.Value;
                                            if (pPath.isFullOverlapWith(pPathAtSV, aTol))
                                            {
                                                bSameGeometry = true;
                                                break;
                                            }
                                        }
                                    }
                                    if (!bSameGeometry)
                                    {
                                        pPath.setEndVertex(pEndVertex);
                                        // When a vertex sits at a nearby point rather than exactly
                                        // on the path end, the end segment's parameter moves to
                                        // the point closest to the vertex, so the path ends where
                                        // its vertices are.
                                        if (!endPoint.isEqualTo(pEndVertex.point()))
                                        {
                                            var pLastSeg = pPath.lastSegment();
                                            var pLastSegCrv = pLastSeg.geometry();
                                            var aPointOnLastSegment = new RegionPointOnCurve(pLastSegCrv);
                                            aPointOnLastSegment.setParameter(pLastSeg.end());
                                            pLastSegCrv.getClosestPointTo(pEndVertex.point(), ref aPointOnLastSegment, aTol);
                                            pLastSeg.setEnd(aPointOnLastSegment.parameter());
                                        }

                                        if (!startPoint.isEqualTo(pStartVertex.point()))
                                        {
                                            var pFirstSeg = pPath.firstSegment();
                                            var pFirstSegCrv = pFirstSeg.geometry();
                                            var aPointOnFirstSegment = new RegionPointOnCurve(pFirstSegCrv);

                                            pFirstSegCrv.getClosestPointTo(pStartVertex.point(), ref aPointOnFirstSegment, aTol);

                                            pFirstSeg.setStart(aPointOnFirstSegment.parameter());
                                        }

                                        // Only the start vertex lists the path; the end vertex is
                                        // just recorded on it.
                                        pStartVertex.attachPath(pPath, true);

                                        tempPathList.push_back(pPath);
                                    }
                                    else
                                    {
                                        pPath = null;
                                    }
                                    pPath = null;
                                }
                            }
                        }
                    }
                }

                // With an outer path, closed candidates whose boxes miss its box are dropped.
                if (m_pOuterPath != null)
                {
                    var curp = m_ClosedPathList.First;
                    while (curp != null)
                    {
                        RegionPath pCurrentPath = curp.Value;

                        if (m_pOuterPath.extents().isDisjoint(pCurrentPath.extents()))
                        {
                            curp = m_ClosedPathList.erase(curp);
                            pCurrentPath = null;
                        }
                        else
                        {
                            curp = curp.Next;
                        }
                    }
                }
                if (m_pVertices != null)
                {
                    m_NumOfVertices = m_pVertices.Count();
                }
                // m_PathList becomes the attached paths, and the working area becomes their
                // extents plus those of the closed candidates. An empty vertex list is replaced by
                // null.
                m_PathList.SelfCopyOperator(tempPathList);
                m_Extents = tempPathList.extents();
                if (m_ClosedPathList.Count() != 0)
                {
                    m_Extents.unitedWith(m_ClosedPathList.extents());
                }
                if (m_pVertices != null && m_pVertices.Count() == 0)
                {
                    m_pVertices = null;
                }
                return (IRegionBuilder.ErrorCode.eOk);
            }
            catch
            {
                if (pPath != null)
                    pPath = null;
                return (IRegionBuilder.ErrorCode.eUnknownError);
            }
        }

        private RegionVertex getVertex(RegionPoint2D point, CommonTol tol = null)
        {
            return m_pVertices.getVertex(point, tol);
        }

        /// <summary>
        /// Repeatedly walks loops from the first vertex, after adjustFirstVertex with the pick
        /// point, through createClosedLoop. Vertices with no paths or only a dead-end path are
        /// removed. When one vertex is left, its closed paths go straight to appendClosedPath. It
        /// stops after 10000 rounds, and succeeds only if an outer path exists at the end.
        /// </summary>
        private IRegionBuilder.ErrorCode createClosedLoops(CommonTol tolerance = null)
        {

            Dump("before createClosedLoops;", m_pVertices);

            try
            {
                // A null tolerance falls back to the global one.
                if (tolerance == null)
                {
                    tolerance = CommonTol.GlobalTol();
                }
                tolerance.equalVector();

                // If the outer path lies inside the working area, the area shrinks to its box and
                // paths outside it are purged before walking.
                if (m_pOuterPath != null)
                {
                    RegionExtents outerExtents = m_pOuterPath.extents();
                    if (m_Extents.contains(outerExtents))
                    {
                        m_Extents = outerExtents;
                        purgePathListsOutsideOuterPath();
                    }
                }

                Dump("before bool bPurgeVertices = false;", m_pVertices);

                if (m_pVertices != null && m_pVertices.Count() != 0)
                {
                    if (m_pVertices.Count() == 0)
                    {
                        return (IRegionBuilder.ErrorCode.eOk);
                    }

                    RegionVertex pVertex = null;
                    var numVertices = m_pVertices.Count();
                    var numClosedLoopCreation = 0;

                    while (numVertices != 0)
                    {
                        // Hard cap on rounds; reaching 10000 gives eOutOfIterationLimit.
                        if (numClosedLoopCreation >= 10000)
                        {
                            return (IRegionBuilder.ErrorCode.eOutOfIterationLimit);
                        }
                        numClosedLoopCreation++;


                        Dump("before m_pVertices.adjustFirstVertex(pickPoint(), pVertex);", m_pVertices);
                        m_pVertices.adjustFirstVertex(pickPoint(), pVertex);
                        Dump("after m_pVertices.adjustFirstVertex(pickPoint(), pVertex);", m_pVertices);

                        pVertex = m_pVertices.First();
                        var numOfPaths = pVertex.numOfPaths();
                        if (pVertex == null || numOfPaths == 0)
                        {
                            m_pVertices.pop_front();
                            numVertices--;
                            if (pVertex != null)
                            {
                                pVertex.release(false);
                            }
                        }
                        else
                        {
                            // A vertex with one path whose end is open, or which has a partner, is
                            // a dead end. The path, the partner's attachment and the vertex are
                            // all removed.
                            if (numOfPaths == 1)
                            {
                                var pHeadPath = pVertex.firstPath();
                                if (pHeadPath.endVertex() == null || pHeadPath.partner() != null)
                                {
                                    var pPartner = pHeadPath.partner();
                                    if (pPartner != null)
                                    {
                                        if (pPartner.startVertex() != null)
                                        {
                                            pPartner.startVertex().releasePath(pPartner);
                                        }
                                        pPartner = null;
                                    }
                                    pVertex.releasePath(pHeadPath);
                                    pHeadPath = null;
                                    m_pVertices.remove(pVertex);
                                    pVertex.release(false);
                                    numVertices--;
                                    continue;
                                }
                            }
                            numOfPaths = pVertex.numOfPaths();
                            // Last vertex left: each of its paths is released, closed ones are
                            // offered to appendClosedPath, open ones are dropped, and partners are
                            // unhooked.
                            if (numVertices == 1)
                            {
                                var pathList = new LinkedList<RegionPath>();
                                pVertex.getPaths(ref pathList);

                                while (pathList.Count() != 0)
                                {
                                    RegionPath pAPath = pathList.First();
                                    pathList.RemoveFirst();
                                    var pPartner = pAPath.partner();
                                    pVertex.releasePath(pAPath);
                                    if (pAPath.isClosed())
                                    {
                                        var ec = appendClosedPath(ref pAPath, tolerance);
                                        if (ec != IRegionBuilder.ErrorCode.eOk)
                                        {
                                            return (ec);
                                        }
                                    }
                                    else
                                    {
                                        pAPath = null;
                                    }

                                    if (pPartner != null)
                                    {
                                        if (pPartner.startVertex() != null)
                                        {
                                            pPartner.startVertex().releasePath(pPartner);
                                        }
                                        pPartner = null;
                                    }
                                }
                            }
                            else
                            {
                                RegionVertex pVertexBackup = pVertex;

                                Dump("before createClosedLoop(ref pVertex, tolerance);", m_pVertices);

                                // Walks one loop from this vertex; purging during the walk can
                                // null pVertex.
                                var ec = createClosedLoop(ref pVertex, tolerance);

                                Dump("after createClosedLoop(ref pVertex, tolerance);", m_pVertices);

                                if (ec == IRegionBuilder.ErrorCode.eUserCancel)
                                {
                                    return (ec);
                                }

                                if (ec != IRegionBuilder.ErrorCode.eOk)
                                {
                                    // eInvalidPoint aborts. For other failures, the start vertex
                                    // is dropped when it has no paths, when no vertex was removed
                                    // while an outer path exists, or when it kept the same path
                                    // count below two.
                                    if (ec == IRegionBuilder.ErrorCode.eInvalidPoint)
                                    {
                                        return (ec);
                                    }
                                    else if (pVertex != null && pVertex == pVertexBackup)
                                    {
                                        int numOfPath = pVertex.numOfPaths();
                                        if (numOfPath == 0 || (m_pOuterPath != null && m_pVertices.Count() == numVertices)
                                            || numOfPath == numOfPaths && numOfPath < 2)
                                        {
                                            m_pVertices.remove(pVertex);
                                            pVertex.release(false);
                                        }
                                    }
                                }
                                else
                                {
                                    // After a loop is found under kOuter, the search ends early
                                    // when an inner closed candidate's box contains all open paths
                                    // left.
                                    RegionExtents pathExtents = m_PathList.extents();
                                    if (m_ClosedPathList.Count() > 0)
                                    {
                                        RegionPath pClosedPath = null;
                                        for (var cur = m_ClosedPathList.First; cur != null; cur = cur.Next)
                                        {
                                            pClosedPath = cur.Value;
                                            if (pClosedPath.pathClass() == RegionPath.PathClass.kInner
                                                && pClosedPath.extents().contains(pathExtents, tolerance.equalReal()))
                                            {
                                                if (m_IslandDetection == IRegionBuilder.IslandDetection.kOuter)
                                                {
                                                    return (IRegionBuilder.ErrorCode.eOk);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // Walks can remove vertices, so the count is read again.
                            numVertices = m_pVertices.Count();
                        }
                    }
                }

                // Success means an outer path was found.
                if (m_pOuterPath != null)
                {
                    return (IRegionBuilder.ErrorCode.eOk);
                }
                else
                {
                    return (IRegionBuilder.ErrorCode.eClosedPathNotFound);
                }
            }
            catch
            {
                return (IRegionBuilder.ErrorCode.eUnknownError);
            }
        }

        /// <summary>
        /// Walks from pVertex, asking each vertex for the next path, until the walk returns to a
        /// visited point and the loop is closed and filed through appendClosedPath. Vertices
        /// outside the working area are backed away from, dead ends are purged, and greedy mode
        /// bridges missing links. At most 2 × numOfVertices steps are taken, e.g. 100 for 50
        /// vertices; reaching that limit gives eIterationExceedLimit.
        /// </summary>
        private IRegionBuilder.ErrorCode createClosedLoop(ref RegionVertex pVertex, CommonTol tolerance)
        {
            try
            {
                if (tolerance == null)
                {
                    tolerance = CommonTol.GlobalTol();
                }
                tolerance.equalVector();

                RegionPath pCurrentPath = null;
                RegionPath pNextPath = null;

                var iteration = 2 * numOfVertices();
                var iCount = 0;

                RegionVertex pCurrentVertex = pVertex;

                for (iCount = 0; pCurrentVertex != null && pCurrentVertex.numOfPaths() != 0 && iCount < iteration; iCount++)
                {
                    // Outside the working area: the walk steps back along the previous path and
                    // deletes the outside vertex's paths; with no path walked yet it stops.
                    if (!m_Extents.contains(pCurrentVertex.point()))
                    {
                        if (pCurrentPath == null)
                        {
                            break;
                        }

                        var pPendingDeleteVertex = pCurrentVertex;
                        pCurrentVertex = pCurrentPath.startVertex();
                        pCurrentPath = pCurrentPath.previous();
                        if (pPendingDeleteVertex == null)
                        {
                            break;
                        }
                        pPendingDeleteVertex.deleteAllPaths();

                        continue;
                    }
                    else if (pCurrentVertex.numOfPaths() == 0)
                    {
                        break;
                    }

                    Dump("before bool bClosed = pCurrVertex.findNextPath(ref pPath, ref pNextPath);", m_pVertices);

                    // findNextPath picks the path leaving this vertex after pCurrentPath and
                    // reports whether it closes a loop.
                    var bClosed = pCurrentVertex.findNextPath(ref pCurrentPath, ref pNextPath);

                    Dump("after bool bClosed = pCurrVertex.findNextPath(ref pPath, ref pNextPath);", m_pVertices);

                    if (pNextPath != null)
                    {
                        if (bClosed)
                        {
                            // If closePath fails, the next path is discarded and the loop tries
                            // again from the same vertex.
                            if (pNextPath.closePath(ref pCurrentPath, tolerance))
                            {
                                Dump("step 1", m_pVertices);

                                RegionVertex anotherStartVertex = null;
                                var arbitraryPoint = new RegionPoint2D();
                                // Remembers where the remaining walked path starts, so the next
                                // walk can begin there.
                                if (pCurrentPath != null)
                                {
                                    anotherStartVertex = pCurrentPath.startVertex();
                                }
                                if (anotherStartVertex != null)
                                {
                                    arbitraryPoint = anotherStartVertex.point();
                                }
                                var outerPath = m_pOuterPath;

                                IRegionBuilder.ErrorCode ec = appendClosedPath(ref pNextPath, tolerance);

                                Dump("step 2", m_pVertices);

                                if (ec == IRegionBuilder.ErrorCode.eOk)
                                {
                                    iCount = 0;
                                    // With kIgnore, the first outer path found ends the search.
                                    if (outerPath == null && m_pOuterPath != null && m_IslandDetection == IRegionBuilder.IslandDetection.kIgnore)
                                    {
                                        return (IRegionBuilder.ErrorCode.eOk);
                                    }
                                    // If that vertex still exists at the same point and still
                                    // holds the path, both move to the front so the next walk
                                    // continues there.
                                    if (anotherStartVertex != null && pCurrentPath != null)
                                    {
                                        if (m_pVertices.findVertex(arbitraryPoint, tolerance) == anotherStartVertex)
                                        {
                                            if (anotherStartVertex.findPath(pCurrentPath))
                                            {
                                                anotherStartVertex.movePathToBegin(pCurrentPath);
                                                m_pVertices.moveVertexToBegin(anotherStartVertex);
                                            }
                                        }
                                    }
                                    return IRegionBuilder.ErrorCode.eOk;
                                }
                                else
                                {
                                    return (ec);
                                }
                            }
                            else
                            {
                                pNextPath = null;
                                continue;
                            }
                        }
                        else
                        {
                            // Greedy mode: find a vertex within the visual gap between the two
                            // paths, or split the nearest path that does not end on a vertex to
                            // make one. The walk is then rerouted through a bridge to it.
                            if (m_bGreedySearchForGaps)
                            {
                                var pThirdVertex = m_pVertices.findClosestVertexBetweenPaths(pCurrentVertex, pCurrentPath, pNextPath, m_VisualGapTol);
                                if (pThirdVertex == null && m_PathList.Count() != 0)
                                {
                                    var pNearestPoint = new RegionPoint2D();
                                    var pNotVertexPath = m_PathList.findNearestPathNotOnVertex(pCurrentVertex, pCurrentPath, pNextPath, m_VisualGapTol, ref pNearestPoint);
                                    if (pNotVertexPath != null)
                                    {
                                        RegionPath pSplitPath = null;
                                        RegionVertex pSplittedVertex = null;
                                        if (pNotVertexPath.split(pNearestPoint, ref pSplitPath, ref pSplittedVertex, null))
                                        {
                                            m_pVertices.push_back(pSplittedVertex);
                                            pThirdVertex = pSplittedVertex;
                                        }
                                    }
                                }

                                if (pThirdVertex != null)
                                {
                                    RegionPath pBridgePath = createBridge(pCurrentVertex, pThirdVertex);
                                    if (pBridgePath != null)
                                    {
                                        // The bridge replaces pNextPath as the link after
                                        // pCurrentPath.
                                        pNextPath.unlink();
                                        pBridgePath.linkTo(pCurrentPath);
                                        pNextPath = pBridgePath;
                                    }
                                }
                            }

                            pCurrentPath = pNextPath;
                            if (pCurrentPath != null)
                            {
                                var pEndVertex = pCurrentPath.endVertex();

                                // Continue at the next path's end vertex while it has paths;
                                // otherwise purge the dead end and resume where purging stopped.
                                if (pEndVertex != null && pEndVertex.numOfPaths() > 0)
                                {
                                    pCurrentVertex = pCurrentPath.endVertex();
                                    continue;
                                }
                                else
                                {
                                    RegionVertex pEndVertexAfterPurge = purgeDanglingPath(ref pCurrentPath, ref pVertex);
                                    if (pEndVertexAfterPurge != null)
                                    {
                                        pCurrentVertex = pEndVertexAfterPurge;
                                        continue;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                            else if (pCurrentPath == null)
                            {
                                // Caught below, which records eUnknownError and returns
                                // eClosedPathNotFound.
                                throw new NullReferenceException();
                            }
                        }
                    }
                    else
                    {
                        // No next path: purge back to a vertex that still has paths, or stop.
                        if (pCurrentPath == null)
                        {
                            break;
                        }

                        var pEndVertexAfterPurge = purgeDanglingPath(ref pCurrentPath, ref pVertex);
                        if (pEndVertexAfterPurge == null)
                        {
                            break;
                        }

                        try
                        {
                            var vertexIdentity = pEndVertexAfterPurge.identity();
                        }
                        catch
                        {
                            break;
                        }
                        pCurrentVertex = pEndVertexAfterPurge;
                        continue;
                    }
                }
                // The loop ran out of steps.
                if (iCount == iteration)
                {
                    return IRegionBuilder.ErrorCode.eIterationExceedLimit;
                }
            }
            catch
            {
                setErrorCode(IRegionBuilder.ErrorCode.eUnknownError);
            }

            return IRegionBuilder.ErrorCode.eClosedPathNotFound;
        }

        /// <summary>
        /// Core pipeline over m_PathList: split at crossings, filter by operation, purge outside
        /// the area, back up if asked, create vertices and partners, cover gaps when creating,
        /// purge dangling paths, sort vertices and walk closed loops. On success m_pOuterPath holds
        /// the loop around the pick point and m_ClosedPathList the island candidates.
        /// </summary>
        private IRegionBuilder.ErrorCode findBoundaries(bool bBackupDataFirst, bool bEnclosed=false)
        {
            CommonTol restoreTol = new CommonTol(m_Tolerance);

            // Splits every path where it crosses another, using a copy of the current tolerance; a
            // failure is recorded and returned.
            IRegionBuilder.ErrorCode ec = m_PathList.splitAtIntersections(restoreTol);

            if (ec != IRegionBuilder.ErrorCode.eOk)
            {
                setErrorCode(ec);
                return ec;
            }
            // The working area grows by 0.001 so paths ending on its border pass the containment
            // test.
            m_Extents.swell(0.001);

            // Creating: paths not inside the area are dropped. Closed ones are moved aside, sorted
            // by size and offered to appendClosedPath, and any it refuses that still exist go back
            // to m_PathList.
            if (m_Operation == Operation.kCreateRegion)
            {
                RegionPath pPath = null;
                RegionPathList pNotFullyOverlappedPaths = new RegionPathList();
                var cur = m_PathList.First;
                while (cur != null)
                {
                    pPath = cur.Value;
                    RegionExtents pathExtents = pPath.extents();
                    if (!m_Extents.contains(pathExtents, restoreTol.equalPoint()))
                    {
                        cur = m_PathList.erase(cur);
                        pPath = null;
                    }
                    else if (pPath.isClosed())
                    {
                        cur = m_PathList.erase(cur);
                        pNotFullyOverlappedPaths.push_back(pPath);
                    }
                    else
                    {
                        cur = cur.Next;
                    }
                }
                if (pNotFullyOverlappedPaths.Count() > 0)
                {
                    pNotFullyOverlappedPaths.sortBasedOnSize();
                }

                for (cur = pNotFullyOverlappedPaths.First; cur != null; cur = cur.Next)
                {
                    pPath = cur.Value;
                    if (appendClosedPath(ref pPath, restoreTol) != IRegionBuilder.ErrorCode.eOk)
                    {
                        if (pPath != null)
                        {
                            m_PathList.push_back(pPath);
                        }
                    }
                }
                pNotFullyOverlappedPaths.clear();

                // Already enough to build the region, so open paths are discarded.
                if (isDone())
                {
                    if (m_PathList.Count() > 0)
                    {
                        m_PathList.clear();
                    }
                    return (IRegionBuilder.ErrorCode.eOk);
                }
                else if (m_IslandDetection == IRegionBuilder.IslandDetection.kOuter)
                {
                    cur = m_PathList.First;
                    while (cur != null)
                    {
                        if (m_ClosedPathList.contains(cur.Value))
                        {
                            cur = m_PathList.erase(cur);
                        }
                        else
                        {
                            cur = cur.Next;
                        }
                    }
                }
            }
            else
            {
                // Trimming keeps only trimmer paths inside the trimmed region. None left gives
                // eNotTrimPathInTrimmedArea, which trimRegions treats as a cut that misses.
                if (m_Operation == Operation.kTrimRegion)
                {
                    int howmany = 0;
                    RegionPath pPath = null;
                    var cur = m_PathList.First;
                    while (cur != null)
                    {
                        pPath = cur.Value;
                        if (pPath.pathClass() == RegionPath.PathClass.kTrimmer)
                        {
                            if (!m_pTrimmedRegion.isEnclosing(pPath, m_Tolerance))
                            {
                                cur = m_PathList.erase(cur);
                                continue;
                            }
                            else
                            {
                                howmany++;
                            }
                        }
                        cur = cur.Next;
                    }
                    if (howmany == 0)
                    {
                        return (IRegionBuilder.ErrorCode.eNotTrimPathInTrimmedArea);
                    }
                }
                // Other operations never purge by the narrowed area.
                m_bAreaChanged = false;
            }

            // The area was narrowed by computeRegions, so paths disjoint from it (or, with
            // bEnclosed, not inside it) are purged once.
            if (m_bAreaChanged)
            {
                m_bAreaChanged = false;
                ec = purgePathListsOutside(m_Extents, bEnclosed);
                if (ec != IRegionBuilder.ErrorCode.eOk)
                {
                    setErrorCode(ec);
                    return (ec);
                }
            }

            // The backup is taken before vertices exist, so recompute and trimRegions can restart
            // from the split paths; otherwise only the path extents are saved.
            if (bBackupDataFirst)
            {
                backupPaths();
            }
            else
            {
                m_ExtentsBackup = m_PathList.extents();
            }

            // createVertices moves the open paths onto vertices. A null vertex list afterwards
            // means no open path was attached, and the current code is returned.
            ec = createVertices(restoreTol);
            if (ec != IRegionBuilder.ErrorCode.eOk)
            {
                setErrorCode(ec);
                return (ec);
            }

            if (m_pVertices == null)
            {
                return (ec);
            }

            Dump("before int numVertices = m_pVertices.Count();", m_pVertices);

            int numVertices = m_pVertices.Count();
            if (m_pVertices != null && numVertices > 0)
            {
                // Every attached path gets a reversed partner before any walking.
                ec = createPathPartners();

                Dump("affter ec = createPathPartners();", m_pVertices);

                if (ec != IRegionBuilder.ErrorCode.eOk)
                {
                    setErrorCode(ec);
                    return (ec);
                }

                if (m_Operation == Operation.kCreateRegion)
                {
                    // Gap covering uses the larger of the two gap tolerances and runs only when
                    // creating.
                    coverGaps(maxGapDistance());
                }

                Dump("affter m_Operation == RegionBuilder.Operation.kCreateRegion", m_pVertices);

                // Paths hanging from vertices with a single path are purged before walking.
                var vertices = new RegionVertexList( m_Extents, null );

                if (findDanglingPathVertices(ref vertices, m_Extents) && vertices.Count() != 0 )
                {
                    purgeDanglingPaths(ref vertices);
                }

                Dump("findDanglingPathVertices(ref vertices, m_Extents) && vertices.Count() != 0", m_pVertices);
                // sortVertices uses m_PathList to order vertices near the pick point; the list is
                // then cleared because the paths are reached through the vertices.
                if (m_PathList.Count() > 0 || (m_pVertices != null && m_pVertices.Count() > 0))
                {
                    sortVertices();
                    m_PathList.clear();
                    ec = createClosedLoops(restoreTol);
                }
                else
                {
                    // Nothing to walk: success only if an outer path is already known.
                    ec = (m_pOuterPath != null ? IRegionBuilder.ErrorCode.eOk : IRegionBuilder.ErrorCode.eNullRegion);
                }

                Dump("before ec = m_pOuterPath != null ?", m_pVertices);

                if (ec != IRegionBuilder.ErrorCode.eOk)
                {
                    setErrorCode(ec);
                }
            }

            Dump("after int numVertices = m_pVertices.Count();", m_pVertices);

            return (ec);
        }

        /// <summary>
        /// Runs findBoundaries and builds m_pMainRegion from the outer path and the closed
        /// candidates, passing kIgnore as the outer-loop-only flag. On success the outer path and
        /// the closed list are handed over and cleared.
        /// </summary>
        private IRegionBuilder.ErrorCode extractRegions(bool bBackupDataFirst)
        {
            IRegionBuilder.ErrorCode ec;
            ec = findBoundaries(bBackupDataFirst);
            if (ec != IRegionBuilder.ErrorCode.eOk)
            {
                setErrorCode(ec);
                return (ec);
            }

            m_pMainRegion = createRegions(m_pOuterPath, ref m_ClosedPathList, true, m_IslandDetection == IRegionBuilder.IslandDetection.kIgnore);
            if (m_pMainRegion != null)
            {
                m_pOuterPath = null;
                m_ClosedPathList.clear();
                if (s_bCheckData == 1)
                {
                    createRegionEntities(m_pMainRegion);
                }
                ec = IRegionBuilder.ErrorCode.eOk;
            }
            else
            {
                ec = IRegionBuilder.ErrorCode.eNullRegion;
            }
            return (ec);
        }

        /// <summary>
        /// Files one closed, partnerless loop. It becomes the outer path if it holds the pick point
        /// and is either the first such loop or lies inside the current outer. It becomes an island
        /// candidate if it lies away from the pick point, inside the outer path (or the working
        /// area when there is none), and is not a duplicate. Degenerate loops are deleted. A
        /// discarded loop still returns eOk.
        /// </summary>
        private IRegionBuilder.ErrorCode appendClosedPath(ref RegionPath pPath, CommonTol tol)
        {
            if (pPath == null || pPath.partner() != null || !pPath.isClosed())
            {
                return IRegionBuilder.ErrorCode.eInvalidInput;
            }

            var aTol = tol;
            // Degenerate loops are removed from the lists and vertices and rejected.
            if (pPath.isDegenerate(aTol))
            {
                deletePath(ref pPath);
                return IRegionBuilder.ErrorCode.eInvalidInput;
            }

            pPath.extents().diagonalLength();
            var ec = IRegionBuilder.ErrorCode.eOk;

            // Where the pick point lies relative to the loop decides its role.
            RegionPath.PosClass posClassOfPickPoint = (pPath).classifyPoint(pickPoint(), aTol);

            if (posClassOfPickPoint == RegionPath.PosClass.kInPath)
            {

                if (m_pOuterPath == null)
                {
                    m_pOuterPath = pPath;
                    // Greedy gap search ends once an outer path exists.
                    if (m_bGreedySearchForGaps)
                    {
                        m_bGreedySearchForGaps = false;
                    }

                    // The working area becomes the outer box enlarged by ENLARGE_FACTOR times its
                    // diagonal, and vertices and paths outside are purged. A failed purge returns
                    // eOk when trimming and eUnknownError otherwise.
                    m_Extents = m_pOuterPath.extents();
                    m_Extents.swell(CommonTol.ENLARGE_FACTOR * m_Extents.diagonalLength());
                    if (!purgePathListsOutsideOuterPath())
                    {
                        if (m_Operation == Operation.kTrimRegion)
                        {
                            return (IRegionBuilder.ErrorCode.eOk);
                        }
                        else
                        {
                            return (IRegionBuilder.ErrorCode.eUnknownError);
                        }
                    }

                    Dump("after if (!purgePathListsOutsideOuterPath())", m_pVertices);

                    // The outer path is marked kOuter when no open paths remain or their extents
                    // miss the pick point; with kIgnore that finishes the filing.
                    if (m_PathList.Count() != 0)
                    {
                        if (!m_PathList.extents().contains(m_PickPoint, aTol.equalPoint()))
                        {
                            m_pOuterPath.setPathClass(RegionPath.PathClass.kOuter);
                            if (m_IslandDetection == IRegionBuilder.IslandDetection.kIgnore)
                            {
                                return ec;
                            }
                        }
                    }
                    else
                    {
                        m_pOuterPath.setPathClass(RegionPath.PathClass.kOuter);
                        return ec;
                    }

                    // Dead-end paths are purged now that the area has shrunk.
                    var vertices = new RegionVertexList(m_Extents, null);
                    if (findDanglingPathVertices(ref vertices))
                    {
                        purgeDanglingPaths(ref vertices);
                    }
                }
                else if (!m_pOuterPath.isFullOverlapWith(pPath, aTol)
                    && m_pOuterPath.isEnclosing(pPath, null) )
                {
                    // A tighter loop inside the current outer replaces it. Candidates that match
                    // it or lie outside it are dropped, and the rest are marked kInner.
                    m_pOuterPath = pPath;
                    m_Extents = m_pOuterPath.extents();
                    m_Extents.swell(CommonTol.ENLARGE_FACTOR * m_Extents.diagonalLength());
                    purgePathListsOutsideOuterPath();
                    var cur = m_ClosedPathList.First;
                    while (cur != null)
                    {
                        RegionPath pClosedPath = cur.Value;
                        if (m_pOuterPath.isFullOverlapWith(pClosedPath, aTol) ||
                            !m_pOuterPath.isEnclosing(pClosedPath, null))
                        {
                            cur = m_ClosedPathList.erase(cur);
                            pClosedPath = null;
                        }
                        else
                        {
                            pClosedPath.setPathClass(RegionPath.PathClass.kInner);
                            cur = cur.Next;
                        }
                    }

                    if (m_PathList.Count() != 0)
                    {
                        if (!m_PathList.extents().contains(m_PickPoint, aTol.equalPoint()))
                        {
                            m_pOuterPath.setPathClass(RegionPath.PathClass.kOuter);
                            if (m_IslandDetection == IRegionBuilder.IslandDetection.kIgnore)
                            {
                                return ec;
                            }
                        }
                    }
                    else
                    {
                        m_pOuterPath.setPathClass(RegionPath.PathClass.kOuter);
                        return ec;
                    }
                }
                else
                {
                    // A loop holding the pick point that does not lie inside the outer one is
                    // discarded.
                    pPath = null;
                }
            }
            else if (posClassOfPickPoint == RegionPath.PosClass.kOutPath)
            {
                // Loop away from the pick point, with an outer path: it must lie inside that path
                // without matching it or an existing candidate.
                if (m_pOuterPath != null)
                {
                    if (!m_pOuterPath.isFullOverlapWith(pPath, aTol))
                    {
                        if (!m_pOuterPath.isEnclosing(pPath , null))
                        {
                            pPath = null;
                        }
                        else if (!m_ClosedPathList.contains(pPath, aTol) )
                        {
                            // kOuter keeps the outermost islands only. A loop inside another
                            // candidate's box is dropped, candidates inside its box are removed,
                            // and vertex paths inside the loop are purged.
                            if (m_IslandDetection == IRegionBuilder.IslandDetection.kOuter)
                            {
                                RegionExtents pPathExtents = pPath.extents();
                                var cur = m_ClosedPathList.First;
                                while (cur != null)
                                {
                                    RegionExtents nExtents = cur.Value.extents();
                                    if (nExtents.contains(pPathExtents, aTol.equalReal()))
                                    {
                                        pPath = null;
                                        break;
                                    }
                                    else if (pPathExtents.contains(nExtents, aTol.equalReal()))
                                    {
                                        cur = m_ClosedPathList.erase(cur);
                                    }
                                    else
                                    {
                                        cur = cur.Next;
                                    }
                                }
                                purgePathsEnclosedBy(pPath);
                            }
                            if (pPath != null)
                            {
                                m_ClosedPathList.push_back(pPath);
                            }
                        }
                        else
                        {
                            pPath = null;
                        }
                    }
                    else
                    {
                        pPath = null;
                    }
                }
                else if (m_Extents.contains(pPath.extents(), aTol.equalReal()) && !m_ClosedPathList.contains(pPath, aTol) )
                {
                    // No outer path yet: loops within the working area and not already listed
                    // become candidates, with the same kOuter nesting rule.
                    if (m_IslandDetection == IRegionBuilder.IslandDetection.kOuter)
                    {
                        RegionExtents pPathExtents = pPath.extents();
                        var cur = m_ClosedPathList.First;
                        while (cur != null)
                        {
                            RegionExtents nExtents = cur.Value.extents();
                            if (nExtents.contains(pPathExtents, aTol.equalReal() ))
                            {
                                pPath = null;
                                break;
                            }
                            else if (pPathExtents.contains(nExtents, aTol.equalReal()))
                            {
                                cur = m_ClosedPathList.erase(cur);
                            }
                            else
                            {
                                cur = cur.Next;
                            }
                        }
                    }
                    if (pPath != null)
                    {
                        m_ClosedPathList.push_back(pPath);
                    }
                }
                else
                {
                    pPath = null;
                }

            }
            else
            {
                // A pick point on the loop itself discards the loop.
                pPath = null;
            }

            return ec;
        }

        /// <summary>
        /// Clears results, vertices, both path lists and the extents; bIncludeBackupData also drops
        /// the backups and their extents. List removal is paused while the lists are cleared.
        /// </summary>
        void reset(bool bIncludeBackupData = false)
        {
            CommonTol.g_MaxNumOfPathsOnVertex = 0;
            m_bAreaChanged = false;
            m_Extents.invalidate();
            m_pOuterPath = null;
            if (m_pMainRegion != null)
            {
                m_pMainRegion = null;
            }

            if (m_pTrimmedRegion != null)
            {
                m_pTrimmedRegion = null;
            }

            for (var i = 0; i < m_RegionList.Count(); i++)
            {
                m_RegionList.clear();
            }

            if (m_pVertices != null)
            {    
                for (var cur = m_pVertices.First; cur != null; cur = cur.Next)
                {
                    try
                    {
                        RegionVertex pVertex = cur.Value;
                        if(pVertex != null)
                        {
                            if (pVertex.type() == RegionObject.ClassType.kVertex)
                            {
                                // Note: we can not delete pVertex, because of circulating referring.
                                pVertex = null;
                            }
                        }
                    }
                    catch
                    {
                        throw;
                    }
                }
                m_pVertices.clear();
                m_NumOfVertices = 0;
                m_pVertices = null;
            }

            m_bRemovePathFromLists = false;
            if (m_PathList.Count() != 0)
            {
                for (var cur = m_PathList.First; cur != null; cur = cur.Next)
                {
                    try
                    {
                        RegionPath pPath = cur.Value;
                        if (pPath != null && pPath.type() == RegionObject.ClassType.kPath)
                        {
                            pPath = null;
                        }
                    }
                    catch
                    {

                    }
                }
                m_PathList.clear();
            }

            if (m_ClosedPathList.Count() != 0)
            {
                for (var cur = m_ClosedPathList.First; cur != null; cur = cur.Next)
                {
                    try
                    {
                        RegionPath pClosedPath = cur.Value;
                        if (pClosedPath != null && pClosedPath.type() == RegionObject.ClassType.kPath)
                        {
                            pClosedPath = null;
                        }
                    }
                    catch
                    {

                    }
                }
                m_ClosedPathList.clear();
            }

            m_bRemovePathFromLists = true;
            if (bIncludeBackupData)
            {
                if (m_pClosedPathListBackup != null)
                {
                    m_pClosedPathListBackup.clear();
                    m_pClosedPathListBackup = null;
                }
                if (m_pPathListBackup != null)
                {
                    m_pPathListBackup.clear();
                    m_pPathListBackup = null;
                }
                m_ExtentsBackup.invalidate();
            }
        }

        /// <summary>
        /// Visits the region's inner regions recursively, but only while a region container exists.
        /// </summary>
        private void createRegionEntities(RegionRegion pRegion)
        {
            if (pRegion != null && s_pRegionContainer != null)
            {
                for (var i = 0; i < pRegion.numOfInnerRegions(); i++)
                {
                    createRegionEntities((RegionRegion)pRegion.getInnerRegion(i));
                }
            }
        }

        public virtual void setHPGAPTOL(double tol)
        {
            m_HPGAPTOL = tol;
        }

        public virtual double hpgaptol() { return m_HPGAPTOL; }

        IRegionBuilder.IslandDetection islandDetection() { return (m_IslandDetection); }

        /// <summary>
        /// Returns the stored matrix, and true only when it is not the identity.
        /// </summary>
        public virtual bool getNormalizationMatrix(ref Matrix3 matrix)
        {
            matrix = (Matrix3)m_NormalizationMatrix;
            return (!matrix.IsIdentity());
        }

        private static void createContainers()
        {
        }

        private static void addCurveLoopEntity(ObjectID objId) { }

        private static void addCurveSegmentEntity(ObjectID objId) { }

        private static void addCurveEntity(ObjectID objId) { }

        private static void addVertexEntity(ObjectID objId) { }

        private static void addRegionEntity(ObjectID objId)  { }

        /// <summary>
        /// Rebuilds regions from a hatch's outer loops. Each loop holding a seed point becomes a
        /// region, the first being the main one, and that seed is used up. Loops without a seed
        /// become islands of the first region that accepts them, or new regions. If no region was
        /// seeded, the loops go to the extent-based restore.
        /// </summary>
        private IRegionBuilder.ErrorCode restoreRegions(DbHatch pHatch)
        {
            m_eErrorCode = IRegionBuilder.ErrorCode.eOk;
            if (pHatch == null)
            {
                m_eErrorCode = IRegionBuilder.ErrorCode.eInvalidInput;
                return (m_eErrorCode);
            }
            m_Operation = Operation.kRestoreRegion;

            try
            {
                reset(true);
                var idsCount = pHatch.numSeedPoints();
                CommonArray<Point2d> seedsArray = new CommonArray<Point2d>();
                seedsArray.resize(idsCount, new Point2d());
                int i;

                for (i = 0; i < idsCount; i++)
                {
                    seedsArray.append(pHatch.getSeedPointAt(i));
                }

                CommonArray<int> pathIndexArray = new CommonArray<int>();
                CommonArray<Curve2d> loopArray = new CommonArray<Curve2d>();
                getHatchLoops(pHatch, true, ref loopArray, ref pathIndexArray);

                IRegionBuilder.CurvePtrList cuttingLoopArray = new IRegionBuilder.CurvePtrList();
                var curs = loopArray.First;
                while (curs != null)
                {
                    cuttingLoopArray.push_back(new HatchTools.CmCurve(null, curs.Value, false));
                    curs = loopArray.erase(curs);
                }

                int curIndex = 0;
                RegionPathList remainingPathList = new RegionPathList();

                for (var cur = cuttingLoopArray.First; cur != null; cur = cur.Next)
                {
                    // The loop remembers its hatch loop index.
                    RegionPath pLoop = RegionPath.create(cur.Value);
                    pLoop.setLoopIndex(pathIndexArray[curIndex]);

                    bool bCreated = false;
                    for (i = 0; i < seedsArray.Count(); i++)
                    {
                        if (pLoop.isEnclosing((RegionPoint2D)seedsArray[i]))
                        {
                            RegionRegion pRegion = new RegionRegion(pLoop, null);
                            pRegion.setSeedPoint((RegionPoint2D)seedsArray[i]);

                            if (m_pMainRegion == null)
                            {
                                m_pMainRegion = pRegion;
                            }
                            else
                            {
                                m_RegionList.append(pRegion);
                            }

                            // Each seed point serves one loop only.
                            seedsArray.removeAt(i);

                            bCreated = true;
                            break;
                        }
                    }

                    if (!bCreated)
                    {
                        remainingPathList.push_back(pLoop);
                    }

                    curIndex++;
                }

                // Every loop left over is placed here, so remainingPathList is empty whenever a
                // main region exists.
                if (m_pMainRegion != null)
                {
                    var curr = remainingPathList.First;
                    while (curr != null)
                    {
                        RegionPath pLoop = curr.Value;
                        if (!m_pMainRegion.addLoop(pLoop, false))
                        {
                            bool bAppended = false;
                            for (var j = 0; j < m_RegionList.Count(); j++)
                            {
                                if (m_RegionList[j].addLoop(pLoop, false))
                                {
                                    bAppended = true;
                                    break;
                                }
                            }
                            if (!bAppended)
                            {
                                m_RegionList.append(new RegionRegion(pLoop, null));
                            }
                        }
                        curr = remainingPathList.erase(curr);
                    }
                }

                //说明有错误:
                if (remainingPathList.Count() != 0)
                {
                    return restoreRegions(ref remainingPathList);
                }
            }
            catch
            {
                m_eErrorCode = IRegionBuilder.ErrorCode.eUnknownError;
            }

            return (m_eErrorCode);
        }

        /// <summary>
        /// Turns each curve into a loop path; a null or open one deletes those built so far and
        /// records eInvalidInput. The list is then passed to the path-based restore with the
        /// optional seed.
        /// </summary>
        private IRegionBuilder.ErrorCode restoreRegions(IRegionBuilder.CurvePtrList loopCurveArray, Point2d seedPoint = null)
        {
            m_eErrorCode = IRegionBuilder.ErrorCode.eOk;

            m_Operation = Operation.kRestoreRegion;
            try
            {
                reset(true);

                RegionPathList loopPathArray = new RegionPathList();
                for (var cur = loopCurveArray.First; cur != null; cur = cur.Next)
                {
                    RegionPath pLoop = RegionPath.create(cur.Value);
                    if (pLoop == null || pLoop.isClosed() == false)
                    {
                        loopPathArray.deleteAllPaths(null);
                        m_eErrorCode = IRegionBuilder.ErrorCode.eInvalidInput;
                        break;
                    }

                    loopPathArray.push_back(pLoop);
                }

                return restoreRegions(ref loopPathArray, seedPoint);
            }
            catch
            {
                m_eErrorCode = IRegionBuilder.ErrorCode.eUnknownError;
            }

            return (m_eErrorCode);
        }

        /// <summary>
        /// Uses the loop whose extents compare equal to the whole list's extents as the outer
        /// boundary. It orients that loop around the seed point (or a point it encloses) and builds
        /// the main region with the other loops as islands. Without such a loop, or if no region
        /// results, every loop is deleted and eInvalidInput returned.
        /// </summary>
        private IRegionBuilder.ErrorCode restoreRegions(ref RegionPathList pathList, Point2d seedPoint = null)
        {
            m_eErrorCode = IRegionBuilder.ErrorCode.eOk;

            m_Operation = Operation.kRestoreRegion;
            try
            {
                reset(true);
                if (pathList.Count() != 0)
                {
                    RegionExtents allExtents = pathList.extents();
                    //如果有边界集合相同的裁剪线，则那个裁剪线作为外轮廓:
                    RegionPath pOuterPath = null;
                    for (var cur = pathList.First; cur != null; cur = cur.Next)
                    {
                        if (cur.Value.extents() == allExtents)
                        {
                            pOuterPath = cur.Value;
                            pathList.remove(pOuterPath);
                            break;
                        }
                    }

                    if (pOuterPath != null)
                    {
                        RegionPoint2D aPoint = seedPoint != null ? (RegionPoint2D)seedPoint : pOuterPath.getPointEnclosed();
                        // Clockwise outer loops are reversed, so the outer boundary always runs
                        // counterclockwise about that point.
                        if (pOuterPath.getOrientation(ref aPoint) == RegionPath.Orientation.kClockwise)
                        {
                            pOuterPath.reverseDirection();
                        }

                        m_pMainRegion = createRegions(pOuterPath, ref pathList, true, false);
                        if (m_pMainRegion != null)
                        {
                            if (seedPoint != null)
                                m_pMainRegion.setSeedPoint((RegionPoint2D)seedPoint);
                            return (IRegionBuilder.ErrorCode.eOk);
                        }
                    }

                    if (pOuterPath != null)
                    {
                        pOuterPath = null;
                    }
                    pathList.deleteAllPaths(null);
                    m_eErrorCode = IRegionBuilder.ErrorCode.eInvalidInput;
                }
            }
            catch
            {
                m_eErrorCode = IRegionBuilder.ErrorCode.eUnknownError;
            }

            return (m_eErrorCode);
        }

        /// <summary>
        /// Cuts the main region with cutting curves around pickPoint. The region's loops and the
        /// overlapping cutters, as kTrimmer paths, go through extractRegions. The pre-vertex backup
        /// is then replayed: kept original pieces and trimmer pieces on the new boundary are
        /// chained into closed loops, which form the new regions. bOuterBoundaryChanged tells
        /// trimHatch to replace the hatch's outer loop.
        /// </summary>
        private IRegionBuilder.ErrorCode trimRegions(IRegionBuilder.CurvePtrList cuttingCurves, Point2d pickPoint,
            int numOfOuterLoops, ref bool bOuterBoundaryChanged)
        {
            m_eErrorCode = IRegionBuilder.ErrorCode.eOk;

            m_Operation = Operation.kTrimRegion;

            m_bPickPointSpecified = false;

            bOuterBoundaryChanged = false;
            try
            {
                if (cuttingCurves.Count() == 0)
                {
                    m_eErrorCode = IRegionBuilder.ErrorCode.eInvalidInput;
                    return (m_eErrorCode);
                }

                if (m_pMainRegion == null)
                {
                    m_eErrorCode = IRegionBuilder.ErrorCode.eNullRegion;
                    return (m_eErrorCode);
                }

                // pickPoint must lie strictly inside the region.
                if (m_pMainRegion.classifyPoint((RegionPoint2D)pickPoint) == RegionRegion.PointRegionClass.kInsideBoundary)
                {
                    // The region moves to m_pTrimmedRegion, and reset() clears the rest while
                    // keeping backups.
                    RegionRegion pTrimmedRegion = m_pMainRegion;
                    m_pMainRegion = null;

                    reset();

                    m_pTrimmedRegion = pTrimmedRegion;
                    pTrimmedRegion = null;

                    m_Extents = m_pTrimmedRegion.extents();

                    // kIgnore: only the outer boundary of the piece around the pick point matters.
                    m_IslandDetection = IRegionBuilder.IslandDetection.kIgnore;
                    m_pTrimmedRegion.copyAllLoops(ref m_PathList, true);
                    m_PickPoint = (RegionPoint2D)pickPoint;
                    RegionPath outerBoundaryPath = m_pTrimmedRegion.outerBoundary();
                    RegionPathList cuttingPathArray = new RegionPathList();
                    for (var cur = cuttingCurves.First; cur != null; cur = cur.Next )
                    {
                        IRegionBuilder.Curve pCurve = cur.Value;
                        RegionExtents pCurveExtents = (RegionExtents)pCurve.extents();
                        // Cutting curves whose box misses the region's, or that match its outer
                        // boundary, are ignored.
                        if (m_Extents.isDisjoint(pCurveExtents, m_Tolerance.equalPoint()) == false)
                        {
                            RegionPath pPath = new RegionPath(pCurve);
                            if (!outerBoundaryPath.isFullOverlapWith(pPath, m_Tolerance))
                            {
                                pPath.setPathClass(RegionPath.PathClass.kTrimmer);
                                pPath.computeSelfIntersections(m_Tolerance);
                                cuttingPathArray.push_back(pPath);
                            }
                        }
                    }

                    if (cuttingPathArray.Count() == 0)
                    {
                        m_eErrorCode = IRegionBuilder.ErrorCode.eInvalidInput;
                        return (m_eErrorCode);
                    }

                    // Counts crossings between the region's loops and the cutting paths.
                    var howMany = m_PathList.computeIntersections(ref cuttingPathArray, null);

                    if (howMany > 0)
                    {
                        m_PathList.append(cuttingPathArray);
                        cuttingPathArray.clear();

                        // extractRegions(true) backs up the split paths before making vertices, so
                        // they can be replayed below.
                        m_eErrorCode = extractRegions(true);
                        if (m_eErrorCode == IRegionBuilder.ErrorCode.eOk && m_pMainRegion != null)
                        {
                            // pRegion1 is the piece around the pick point; the old region returns
                            // to m_pTrimmedRegion after a reset.
                            RegionRegion pRegion1 = m_pMainRegion;
                            m_pMainRegion = null;
                            RegionRegion pRegion2 = m_pTrimmedRegion;
                            m_pTrimmedRegion = null;

                            reset();
                            m_pTrimmedRegion = pRegion2;
                            pRegion2 = null;

                            // Without a backup there are no split pieces to replay.
                            if (m_pPathListBackup == null || m_pPathListBackup.Count() == 0)
                            {
                                return (IRegionBuilder.ErrorCode.eBackupDataNotFound);
                            }
                            m_PathList.SelfCopyOperator(m_pPathListBackup);
                            m_pPathListBackup.clear();

                            if (m_pClosedPathListBackup != null && m_pClosedPathListBackup.Count() != 0)
                            {
                                m_ClosedPathList.SelfCopyOperator(m_pClosedPathListBackup);
                                m_pClosedPathListBackup.clear();
                            }

                            var bReverseClosedPath = false;
                            RegionPath pCurrentPath = null;
                            RegionPath pPath = null;
                            // Classifies each split piece by an interior point. Original pieces
                            // outside the new piece stay, the closed ones moving to the closed
                            // list; other original pieces go. Trimmer pieces inside the old region
                            // and on the new boundary are kept; the rest are removed.
                            var cur = m_PathList.First;
                            while (cur != null)
                            {
                                pPath = cur.Value;
                                RegionPoint2D aPoint = pPath.getInteriorPoint();

                                if (pPath.pathClass() != RegionPath.PathClass.kTrimmer)
                                {
                                    if (pRegion1.classifyPoint(aPoint, m_Tolerance) == RegionRegion.PointRegionClass.kOutsideBoundary)
                                    {
                                        if (pPath.isClosed())
                                        {
                                            m_ClosedPathList.push_back(pPath);
                                            cur = m_PathList.erase(cur);
                                        }
                                        else
                                        {
                                            cur = cur.Next;
                                        }
                                    }
                                    else
                                    {
                                        cur = m_PathList.erase(cur);
                                    }
                                }
                                else if (m_pTrimmedRegion.classifyPoint(aPoint, m_Tolerance) == RegionRegion.PointRegionClass.kInsideBoundary
                                    && pRegion1.classifyPoint(aPoint, m_Tolerance) == RegionRegion.PointRegionClass.kOnBoundary )
                                {
                                    // The first such trimmer piece starts a chain. If it runs the
                                    // same way as the new outer boundary at its interior point, it
                                    // and every later trimmer piece are reversed.
                                    if (pCurrentPath == null)
                                    {
                                        pCurrentPath = pPath;
                                        cur = m_PathList.erase(cur);

                                        var line1Dir = new RegionVector2D();
                                        var line2Dir = new RegionVector2D();
                                        if (pPath.isOn(aPoint, ref line1Dir, m_Tolerance)
                                            && pRegion1.outerBoundary().isOn(aPoint, ref line2Dir, m_Tolerance) )
                                        {
                                            if (line1Dir.isCodirectionalTo(line2Dir, null))
                                            {
                                                pPath.reverseDirection();
                                                bReverseClosedPath = true;
                                            }
                                        }
                                        else
                                        {
                                            // A point not found on both paths ends the scan with
                                            // eInconsistentResults.
                                            m_eErrorCode = IRegionBuilder.ErrorCode.eInconsistentResults;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        if (bReverseClosedPath == true)
                                        {
                                            pPath.reverseDirection();
                                        }
                                        cur = cur.Next;
                                    }
                                }
                                else
                                {
                                    cur = m_PathList.erase(cur);
                                }
                            }
                            // No trimmer piece lies on the new boundary: eOk with
                            // bOuterBoundaryChanged set.
                            if (pCurrentPath == null)
                            {
                                bOuterBoundaryChanged = true;
                                m_eErrorCode = IRegionBuilder.ErrorCode.eOk;
                                return (m_eErrorCode);
                            }

                            RegionPoint2D startPoint = new RegionPoint2D();
                            RegionPoint2D endPoint = new RegionPoint2D();
                            RegionPoint2D theOtherStartPoint = new RegionPoint2D();
                            RegionPoint2D theOtherEndPoint = new RegionPoint2D();
                            pCurrentPath.getEndPoints(ref startPoint, ref endPoint);
                            int iErrorControl = 0;
                            // Chains pieces. Each step appends a piece whose start meets the chain
                            // end, or whose end meets it after reversing the piece. A closed chain
                            // goes to the closed list, and the next chain starts from another
                            // trimmer piece. No match gives eOpenPath, and the loop breaks on the
                            // 102nd step.
                            while (m_PathList.Count() != 0)
                            {
                                if (pCurrentPath == null)
                                {
                                    for (cur = m_PathList.First; cur != null; cur = cur.Next)
                                    {
                                        RegionPath tempPath = cur.Value;
                                        if (tempPath.pathClass() == RegionPath.PathClass.kTrimmer)
                                        {
                                            m_PathList.remove(tempPath);
                                            pCurrentPath = tempPath;
                                            break;
                                        }
                                    }

                                    if (pCurrentPath != null)
                                    {
                                        pCurrentPath.getEndPoints(ref startPoint, ref endPoint);
                                    }
                                    else
                                    {
                                        return (IRegionBuilder.ErrorCode.eIterationExceedLimit);
                                    }
                                }
                                bool bFollowingPathFound = false;

                                for (cur = m_PathList.First; cur != null; cur = cur.Next)
                                {
                                    RegionPath pTempPath = cur.Value;
                                    pTempPath.getEndPoints(ref theOtherStartPoint, ref theOtherEndPoint);
                                    if (endPoint.isEqualTo(theOtherStartPoint, m_Tolerance))
                                    {
                                        pCurrentPath.append(pTempPath);
                                        cur = m_PathList.erase(cur);
                                        endPoint = theOtherEndPoint;
                                        bFollowingPathFound = true;
                                        break;
                                    }
                                    else if (endPoint.isEqualTo(theOtherEndPoint, m_Tolerance))
                                    {
                                        pTempPath.reverseDirection();
                                        pCurrentPath.append(pTempPath);
                                        cur = m_PathList.erase(cur);
                                        endPoint = theOtherStartPoint;
                                        bFollowingPathFound = true;
                                        break;
                                    }
                                }

                                if (!bFollowingPathFound)
                                {
                                    m_eErrorCode = IRegionBuilder.ErrorCode.eOpenPath;
                                    return (m_eErrorCode);
                                }
                                if (pCurrentPath.isClosed())
                                {
                                    m_ClosedPathList.push_back(pCurrentPath);
                                    pCurrentPath = null;
                                }

                                if (iErrorControl++ > 100)
                                {
                                    m_eErrorCode = IRegionBuilder.ErrorCode.eIterationExceedLimit;
                                    break;
                                }
                            }

                            // Sorted by size, the loops form regions. The first becomes the main
                            // region with a changed outer boundary; others become islands of the
                            // main or an extra region, or new extra regions.
                            if (m_ClosedPathList.Count() > 1)
                            {
                                m_ClosedPathList.sortBasedOnSize();
                            }

                            for (cur = m_ClosedPathList.First; cur != null; cur = cur.Next)
                            {
                                pPath = cur.Value;
                                if (m_pMainRegion == null)
                                {
                                    m_pMainRegion = new RegionRegion(pPath, null);
                                    m_pMainRegion.setOuterBoundaryChanged(true);
                                    bOuterBoundaryChanged = true;
                                }
                                else if (!m_pMainRegion.addLoop(pPath, false))
                                {
                                    var bLoopAppended = false;
                                    RegionRegion pRemainedRegion = null;
                                    for (var i = 0; i < m_RegionList.Count(); i++)
                                    {
                                        if (m_RegionList[i].addLoop(pPath, false))
                                        {
                                            bLoopAppended = true;
                                            break;
                                        }
                                    }
                                    if (!bLoopAppended)
                                    {
                                        pRemainedRegion = new RegionRegion(pPath, null);
                                        pRemainedRegion.setOuterBoundaryChanged(true);
                                        m_RegionList.push_back(pRemainedRegion);
                                    }
                                }
                            }
                            m_ClosedPathList.clear();
                        }
                        else if (m_eErrorCode == IRegionBuilder.ErrorCode.eNotTrimPathInTrimmedArea)
                        {
                            if (numOfOuterLoops > 1)
                            {
                                bOuterBoundaryChanged = true;
                            }
                            m_eErrorCode = IRegionBuilder.ErrorCode.eOk;
                        }
                    }
                    else
                    {
                        // No crossings: a single closed cutter inside the region's extents is
                        // added as a loop when the pick point is inside it, or replaces the outer
                        // loop when the pick point is outside it.
                        RegionExtents pMainExtents = m_PathList.extents();
                        RegionExtents pTrimmerExtents = cuttingPathArray.extents();
                        if (pMainExtents.contains(pTrimmerExtents, m_Tolerance.equalPoint())
                            && cuttingPathArray.Count() == 1)
                        {
                            RegionPath pTrimmer = cuttingPathArray.First();
                            if (!pTrimmer.isClosed())
                            {
                                m_eErrorCode = IRegionBuilder.ErrorCode.eInvalidInput;
                            }
                            else
                            {
                                RegionPath.PosClass posClassWrtTrimmer = pTrimmer.classifyPoint((RegionPoint2D)pickPoint, m_Tolerance);
                                if (posClassWrtTrimmer == RegionPath.PosClass.kInPath)
                                {
                                    m_pMainRegion = m_pTrimmedRegion;
                                    m_pTrimmedRegion = null;
                                    m_pMainRegion.addLoop(pTrimmer, false);
                                    m_pMainRegion.setOuterBoundaryChanged(false);
                                    bOuterBoundaryChanged = false;
                                }
                                else if (posClassWrtTrimmer == RegionPath.PosClass.kOutPath)
                                {
                                    m_pMainRegion = m_pTrimmedRegion;
                                    m_pTrimmedRegion = null;
                                    m_pMainRegion.setOuterLoop(pTrimmer);
                                    m_pMainRegion.setOuterBoundaryChanged(true);
                                    bOuterBoundaryChanged = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // pickPoint is not inside the region.
                    m_eErrorCode = IRegionBuilder.ErrorCode.eInvalidInput;
                }
            }
            catch
            {
                m_eErrorCode = IRegionBuilder.ErrorCode.eUnknownError;
            }
            return (m_eErrorCode);
        }

        /// <summary>
        /// Retries the search from the backup up to three times. The first pass is plain; the
        /// second uses greedy gap search (skipped when s_GreedySearch is 0); the third covers gaps
        /// up to twice maxGapDistance, e.g. 0.008 for 0.004. It stops at the first pass that yields
        /// a region.
        /// </summary>
        private IRegionBuilder.ErrorCode recompute()
        {
            m_eErrorCode = IRegionBuilder.ErrorCode.eOk;
            m_Operation = Operation.kRecomputeRegion;
            try 
            {
                // Without any backup there is nothing to replay.
                if (m_pPathListBackup != null || m_pClosedPathListBackup != null)
                {
                    double gapLimit = 0.0;

                    for (var iRecompute = 0; iRecompute < 3; iRecompute++)
                    {
                        this.restoreData();
                        // restoreData drops the backup it restores, so every pass but the last
                        // takes a fresh one.
                        if (iRecompute < 2)
                        {
                            this.backupPaths();
                        }

                        if (iRecompute == 1)
                        {
                            if (s_GreedySearch == 0)
                                continue;
                            m_bGreedySearchForGaps = true;
                        }
                        else if (iRecompute == 2)
                        {
                            m_bGreedySearchForGaps = false;
                            gapLimit = 2.0 * maxGapDistance();
                        }

                        // With no argument, createVertices uses the working tolerance.
                        m_eErrorCode = createVertices();

                        if (m_eErrorCode != IRegionBuilder.ErrorCode.eOk)
                        {
                            return (m_eErrorCode);
                        }

                        if (m_pVertices != null && m_pVertices.Count() > 0)
                        {
                            m_eErrorCode = createPathPartners();
                            if (m_eErrorCode != IRegionBuilder.ErrorCode.eOk)
                            {
                                return (m_eErrorCode);
                            }

                            coverGaps(gapLimit);

                            // Dead ends are kept in greedy mode so the walk can bridge from them.
                            if (!m_bGreedySearchForGaps)
                            {
                                var vertices = new RegionVertexList(m_Extents, null);

                                if (findDanglingPathVertices(ref vertices, m_Extents) && vertices.Count() != 0 )
                                {
                                    purgeDanglingPaths(ref vertices);
                                }
                            }

                            sortVertices();

                            // In greedy mode m_PathList stays during the walk for nearest-path
                            // lookups and is cleared afterwards.
                            if (!m_bGreedySearchForGaps)
                            {
                                m_PathList.clear();
                            }

                            m_eErrorCode = createClosedLoops(m_Tolerance);

                            if (m_eErrorCode == IRegionBuilder.ErrorCode.eOk)
                            {
                                m_pMainRegion = createRegions(m_pOuterPath, ref m_ClosedPathList, true, m_IslandDetection == IRegionBuilder.IslandDetection.kIgnore);
                                if (m_pMainRegion != null)
                                {
                                    m_pOuterPath = null;
                                    m_ClosedPathList.clear();
                                    if (s_bCheckData == 1)
                                    {
                                        createRegionEntities(m_pMainRegion);
                                    }
                                    m_eErrorCode = IRegionBuilder.ErrorCode.eOk;
                                }
                                else
                                {
                                    m_eErrorCode = IRegionBuilder.ErrorCode.eNullRegion;
                                }
                            }

                            if (m_bGreedySearchForGaps)
                            {
                                m_PathList.clear();
                            }
                        }

                        if (m_eErrorCode == IRegionBuilder.ErrorCode.eOk)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    m_eErrorCode = IRegionBuilder.ErrorCode.eBackupDataNotFound;
                }
            }
            catch
            {

            }
            
            return m_eErrorCode;
        }

        /// <summary>
        /// Removes from m_PathList the paths disjoint from area, or with bEnclosed the paths not
        /// inside it, using a fixed 1e-6 tolerance. It only runs before vertices exist and
        /// otherwise returns eInvalidState.
        /// </summary>
        private IRegionBuilder.ErrorCode purgePathListsOutside(RegionExtents area, bool bEnclosed=false)
        {
            RegionPath pCurrentPath = null;
            if (m_pVertices != null && m_pVertices.Count() != 0)
            {
                return IRegionBuilder.ErrorCode.eInvalidState;
            }

            CommonTol pTol = new CommonTol(1e-6, 1e-6, 1e-6);

            try
            {
                var cur = m_PathList.First;
                while (cur != null)
                {
                    var bErase = false;
                    pCurrentPath = cur.Value;
                    if (pCurrentPath != null)
                    {
                        if (bEnclosed == false)
                        {
                            if (area.isDisjoint(pCurrentPath.extents(), pTol.equalPoint()))
                            {
                                bErase = true;
                            }
                        }
                        else
                        {
                            if (!area.contains(pCurrentPath.extents(), pTol.equalPoint()))
                            {
                                bErase = true;
                            }
                        }

                        if (bErase)
                        {
                            cur = m_PathList.erase(cur);
                        }
                        else
                        {
                            cur = cur.Next;
                        }
                    }
                }
            }
            catch
            {
                return IRegionBuilder.ErrorCode.eUnknownError;
            }
            return IRegionBuilder.ErrorCode.eOk;
        }

        /// <summary>
        /// Once an outer path exists, cleans the vertex graph. Free vertices go. Vertices whose
        /// paths all miss the outer box lose every path. At other vertices, each path that misses
        /// the outer box or is not enclosed by the outer path is released, along with its partner.
        /// A final sweep removes vertices left free. Only an exception returns false.
        /// </summary>
        private bool purgePathListsOutsideOuterPath()
        {
            if (m_pOuterPath != null)
            {
                if (m_pVertices != null && m_pVertices.Count() != 0)
                {
                    RegionVertex pCurrentVertex;
                    RegionPath pCurrentPath;
                    try
                    {
                        RegionExtents outerExtents = m_pOuterPath.extents();
                        var cur = m_pVertices.First;
                        while (cur != null)
                        {
                            pCurrentVertex = cur.Value;
                            if (pCurrentVertex == null)
                            {
                                cur = m_pVertices.erase(cur);
                            }
                            else if (pCurrentVertex.isFree())
                            {
                                cur = m_pVertices.erase(cur);
                                pCurrentVertex.release(false);
                            }
                            else if (outerExtents.isDisjoint(pCurrentVertex.getPathExtents(), m_Tolerance.equalReal()))
                            {
                                pCurrentVertex.deleteAllPaths();
                                if (pCurrentVertex.isFree())
                                {
                                    cur = m_pVertices.erase(cur);
                                    pCurrentVertex.release(false);
                                }
                                else
                                {
                                    cur = cur.Next;
                                    continue;
                                }
                            }
                            else
                            {
                                int numOfComingPaths = pCurrentVertex.numOfPaths();
                                if (pCurrentVertex.numOfPaths() != 0)
                                {
                                    var pathList = new LinkedList<RegionPath>();
                                    pCurrentVertex.getPaths(ref pathList);
                                    var curs = pathList.First;
                                    while (curs != null)
                                    {
                                        pCurrentPath = curs.Value;
                                        if (pCurrentPath == null)
                                        {
                                            curs = RegionUtil.erase<RegionPath>(ref pathList, curs);
                                        }
                                        else
                                        {
                                            if (outerExtents.isDisjoint(pCurrentPath.extents(), m_Tolerance.equalReal())
                                                || m_pOuterPath.isEnclosing(pCurrentPath, m_Tolerance) == false)
                                            {
                                                RegionPath pPartner = pCurrentPath.partner();
                                                pCurrentVertex.releasePath(pCurrentPath);
                                                if (pPartner != null)
                                                {
                                                    RegionVertex pStartVertex = pPartner.startVertex();
                                                    if (pStartVertex != null)
                                                    {
                                                        pStartVertex.releasePath(pPartner);
                                                    }

                                                }
                                                curs = RegionUtil.erase<RegionPath>(ref pathList, curs);
                                            }
                                            else
                                            {
                                                curs = curs.Next;
                                            }
                                        }
                                    }
                                }
                                cur = cur.Next;
                            }
                        }

                        var curv = m_pVertices.First;
                        while (curv != null)
                        {
                            pCurrentVertex = curv.Value;
                            if (pCurrentVertex == null || pCurrentVertex.isFree())
                            {
                                curv = m_pVertices.erase(curv);
                                if (pCurrentVertex != null)
                                {
                                    pCurrentVertex.release(false);
                                }
                            }
                            else
                            {
                                curv = curv.Next;
                            }
                        }

                    }
                    catch
                    {
                        return (false);
                    }
                }
            }
            return (true);
        }

        /// <summary>
        /// For each given vertex, follows the chain while each vertex has exactly one path. It
        /// releases that path and its partner at the end vertex, removes the partner from
        /// m_PathList, and moves on to the end vertex. The starting vertex is removed and released.
        /// The 51st step of one chain throws, which returns false.
        /// </summary>
        private bool purgeDanglingPaths(ref RegionVertexList vertices)
        {
            if (vertices.Count() != 0)
            {
                try
                {
                    var cur = vertices.First;
                    while (cur != null)
                    {
                        int numOfPaths;
                        var pCurrentVertex = cur.Value;
                        var pRetVertex = pCurrentVertex;
                        int iErrorControl = 0;
                        while (pCurrentVertex != null
                            && (numOfPaths = pCurrentVertex.numOfPaths()) == 1)
                        {
                            RegionPath pPath = pCurrentVertex.firstPath();
                            RegionPath pPartner = pPath.partner();
                            var pEndVertex = pPath.endVertex();

                            pCurrentVertex.releasePath(pPath);
                            pPath = null;
                            if (pEndVertex != null && pPartner != null)
                            {
                                pEndVertex.releasePath(pPartner);
                                if (m_PathList.Count() != 0)
                                {
                                    m_PathList.remove(pPartner);
                                }
                                pPartner = null;
                            }

                            pCurrentVertex = pEndVertex;
                            if (iErrorControl++ >= 50)
                            {
                                throw new InvalidOperationException();
                            }
                        }

                        cur = vertices.erase(cur);
                        if (pRetVertex != null)
                        {
                            if (m_pVertices != null && m_pVertices.Count() != 0)
                            {
                                m_pVertices.remove(pRetVertex);
                            }
                            pRetVertex.release(false);
                        }
                    }
                }
                catch
                {
                    return false;
                }
            }
            return (true);
        }

        /// <summary>
        /// Deletes, at every vertex, the paths lying inside a closed path and removes vertices left
        /// free. A null or open path, or no vertices, changes nothing and returns true.
        /// </summary>
        private bool purgePathsEnclosedBy(RegionPath pPath)
        {
            if (pPath != null && pPath.isClosed() && m_pVertices != null && m_pVertices.Count() != 0)
            {
                RegionExtents pathExtents = pPath.extents();

                try
                {
                    var cur = m_pVertices.First;
                    while (cur != null)
                    {
                        var pCurrentVertex = cur.Value;
                        if (pCurrentVertex == null)
                        {
                            cur = m_pVertices.erase(cur);
                        }
                        else if (pCurrentVertex.isFree())
                        {
                            cur = m_pVertices.erase(cur);
                            pCurrentVertex.release(false);
                        }
                        else if (pCurrentVertex.numOfPaths() != 0
                            && pCurrentVertex.deletePathsEnclosedBy(pPath))
                        {
                            if (pCurrentVertex.isFree())
                            {
                                cur = m_pVertices.erase(cur);
                                pCurrentVertex.release(false);
                            }
                            else
                            {
                                cur = cur.Next;
                            }
                        }
                        else
                        {
                            cur = cur.Next;
                        }
                    }
                }
                catch
                {
                    return false;
                }
            }
            return (true);
        }

        /// <summary>
        /// Walks backwards from a dead-end path. It releases the path and its partner, or the end
        /// covertex when there is no partner, and removes the end vertex once free, clearing
        /// pRefVertex if it was that vertex. It continues along the previous path while the start
        /// vertex has no paths left. It returns the vertex where it stopped, or null when a path
        /// has no start vertex or a fifth previous path is met.
        /// </summary>
        private RegionVertex purgeDanglingPath(ref RegionPath pPath, ref RegionVertex pRefVertex)
        {
            if (pPath == null)
            {
                return null;
            }

            RegionVertex pStartVertex = null;
            RegionVertex pEndVertex = null;
            RegionPath pPreviousPath = null;
            int numOfPaths;
            int iPrecedingPaths = 0;
            int iErrorControl = 0;

            do
            {
                pStartVertex = pPath.startVertex();
                pEndVertex = pPath.endVertex();

                if (pStartVertex == null)
                {
                    return null;
                }

                pPreviousPath = pPath.previous();

                var pPartner = pPath.partner();

                pStartVertex.releasePath(pPath);

                numOfPaths = pStartVertex.numOfPaths();

                if (pPreviousPath != null)
                {
                    if (++iPrecedingPaths == 5)
                    {
                        return null;
                    }
                }

                if (pPartner != null)
                {
                    var pStartVertexOfPartner = pPartner.startVertex();
                    if (pStartVertexOfPartner != null)
                    {
                        pStartVertexOfPartner.releasePath(pPartner);
                    }
                }
                else if (pEndVertex != null)
                {
                    var pCoVertex = pPath.endCovertex();
                    if (pCoVertex != null)
                    {
                        pEndVertex.removeCovertex(pCoVertex);
                        pPath.setEndCovertex(null);
                    }
                }

                if (pEndVertex != null && pEndVertex.isFree())
                {
                    if (pRefVertex != null && pRefVertex == pEndVertex)
                    {
                        pRefVertex = null;
                    }

                    if (m_pVertices != null)
                    {
                        m_pVertices.remove(pEndVertex);
                    }
                    pEndVertex.release(false);
                }

                pPath = pPreviousPath;
                if (iErrorControl++ >= 10000)
                {
                    throw new System.InvalidOperationException();
                }

            } while ((pPath != null) && (numOfPaths == 0));

            pPath = pPreviousPath;

            return (pStartVertex);
        }

        /// <summary>
        /// Clears the previous and next links and the marks on every path of every vertex, and
        /// returns how many paths it visited.
        /// </summary>
        private int invalidatePathLinks()
        {
            int numOfPaths = 0;

            if (m_pVertices != null)
            {
                if (m_pVertices.Count() > 0)
                {
                    RegionVertex pCurrentVertex = null;
                    for (var cur = m_pVertices.First; cur != null; cur = cur.Next)
                    {
                        pCurrentVertex = cur.Value;
                        if (pCurrentVertex != null)
                        {
                            var pPaths = new LinkedList<RegionPath>();
                            pCurrentVertex.getPaths(ref pPaths);

                            numOfPaths += pPaths.Count();
                            if (pPaths.Count() > 0)
                            {
                                RegionPath pPath = null;
                                for (var curs = pPaths.First; curs != null; curs = curs.Next)
                                {
                                    pPath = curs.Value;
                                    pPath.setPrevious(null);
                                    pPath.setNext(null);
                                    pPath.markIt(false);
                                }
                            }
                        }
                    }
                }
            }

            return numOfPaths;
        }

        /// <summary>
        /// Orders vertices so walks start near the pick point. Paths go into four axis ray sets
        /// from the pick point, and the direction with the fewest paths inside the outer box is
        /// chosen. Its paths are sorted by where the ray hits them, and their start vertices move
        /// to the front, nearest hit first.
        /// </summary>
        private void sortVertices()
        {
            if (m_PathList.Count() != 0 && m_pVertices != null && m_pVertices.Count() > 1)
            {
                var nearestSet = new NearestSet(pickPoint(), m_Tolerance);
                if (nearestSet != null)
                {
                    for (var cur = m_PathList.First; cur != null; cur = cur.Next)
                    {
                        nearestSet.addPath(cur.Value);
                    }

                    var nearestPaths = nearestSet.extract(m_pOuterPath);

                    if (nearestPaths != null)
                    {
                        sortVertices(nearestPaths);
                    }
                    nearestSet = null;
                }
            }
        }

        private void sortVertices(NearestPaths pNearestPaths)
        {
            // Moving from the farthest to the nearest path leaves the nearest path's vertex at the
            // very front.
            if (pNearestPaths != null)
            {
                pNearestPaths.sort();
                RegionPath pPath = null;
                RegionVertex pVertex = null;

                for (var cur = pNearestPaths.Last; cur != null; cur = cur.Previous)
                {
                    pPath = cur.Value;
                    if (pPath != null)
                    {
                        pVertex = pPath.startVertex();
                        if (pVertex != null)
                        {
                            pVertex.movePathToBegin(pPath);
                            m_pVertices.moveVertexToBegin(pVertex);

                        }

                    }
                }
            }
        }

        /// <summary>
        /// Checks that every listed path starts at the vertex holding it, and that its partner
        /// starts at the path's end vertex.
        /// </summary>
        private bool verifyVertices(ref RegionVertexList vertices)
        {
            if (vertices.Count() != 0)
            {
                for (var cur = vertices.First; cur != null; cur = cur.Next)
                {
                    RegionVertex pCurrentVertex = cur.Value;
                    if (pCurrentVertex != null && pCurrentVertex.numOfPaths() > 0)
                    {
                        var pathList = new LinkedList<RegionPath>();

                        pCurrentVertex.getPaths(ref pathList);
                        RegionPath pPath = null;
                        RegionPath pPartner = null;
                        for (var curs = pathList.First; curs != null; curs = curs.Next )
                        {
                            pPath = curs.Value;
                            if (pPath.startVertex() != pCurrentVertex)
                            {
                                return false;
                            }

                            pPartner = pPath.partner();
                            if (pPartner != null && pPartner.startVertex() != pPath.endVertex())
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return (true);
        }

        /// <summary>
        /// Fills vertices with graph vertices inside the working area (intersected with ext when it
        /// differs), swelled by 1e-6, that have exactly one path. Vertices with no path are removed
        /// and released along the way. Returns whether any were found.
        /// </summary>
        private bool findDanglingPathVertices(ref RegionVertexList vertices, RegionExtents ext = null)
        {
            vertices.Clear();

            if (m_pVertices != null && m_pVertices.Count() > 0)
            {
                RegionExtents aRegion = new RegionExtents();
                if (ext != null && !ext.isEqualTo(m_Extents))
                {
                    aRegion = m_Extents.intersectWith(ext);
                }
                else
                {
                    aRegion = new RegionExtents(m_Extents);
                }
                aRegion.swell(1e-6);
                var candidateVertices = new RegionVertexList(aRegion, null);

                if (m_pVertices.getVertices(aRegion, ref candidateVertices) > 0)
                {
                    var cur = candidateVertices.First;
                    while (cur != null)
                    {
                        RegionVertex pCurrentVertex = cur.Value;
                        if (pCurrentVertex.numOfPaths() == 0)
                        {
                            m_pVertices.remove(pCurrentVertex);
                            cur = candidateVertices.erase(cur);
                            pCurrentVertex.release(false);
                        }
                        else
                        {
                            if (pCurrentVertex.numOfPaths() == 1)
                            {
                                vertices.push_back(pCurrentVertex);
                            }
                            cur = cur.Next;
                        }

                    }

                    return (vertices.Count() > 0);
                }
            }
            return (false);
        }

        /// <summary>
        /// Adds to vertices the graph vertices in the area with more than one path; unlike the
        /// dangling search it does not clear the list first.
        /// </summary>
        private bool findSharedVertices(ref RegionVertexList vertices, RegionExtents ext = null)
        {
            if (m_pVertices != null && m_pVertices.Count() > 0)
            {
                RegionExtents aRegion;
                if (ext != null && !ext.isEqualTo(m_Extents))
                {
                    aRegion = m_Extents.intersectWith(ext);
                }
                else
                {
                    aRegion = new RegionExtents(m_Extents);
                }

                var candidateVertices = new RegionVertexList(aRegion, null);

                if (m_pVertices.getVertices(aRegion, ref candidateVertices) > 0)
                {
                    for (var cur = candidateVertices.First; cur != null; cur = cur.Next)
                    {
                        RegionVertex pCurrentVertex = cur.Value;
                        if (pCurrentVertex.numOfPaths() > 1)
                        {
                            vertices.push_back(pCurrentVertex);
                        }
                    }

                    return (vertices.Count() > 0);
                }
            }

            return (false);
        }

        /// <summary>
        /// Searches a square of half-size tol around the vertex, clipped to area, for the nearest
        /// other vertex that has paths, is not linked to this one, and lies closer than tol. For
        /// example, tol 0.01 searches ±0.01 and rejects a vertex exactly 0.01 away.
        /// </summary>
        private RegionVertex findClosestVertex(RegionVertex pVertex, double tol, RegionExtents area = null)
        {
            RegionVertex closestVertex = null;

            RegionPoint2D thisPoint = pVertex.point();
            RegionVector2D offset = new RegionVector2D(tol, tol);
            RegionExtents searchArea = new RegionExtents(thisPoint - offset, thisPoint + offset);
            if (area != null)
            {
                searchArea = searchArea.intersectWith(area);
            }

            double gap;
            double minGap = tol;
            RegionVertexList vertices = new RegionVertexList(searchArea, null);
            if (m_pVertices.getVertices(searchArea, ref vertices) != 0)
            {
                RegionVertex pOtherVertex = null;
                for (var cur = vertices.First; cur != null; cur = cur.Next)
                {
                    pOtherVertex = cur.Value;
                    if (pOtherVertex != pVertex
                        && pOtherVertex.numOfPaths() > 0
                        && !pVertex.findPaths(pOtherVertex) )
                    {
                        gap = thisPoint.distanceTo(pOtherVertex.point());
                        if (gap < minGap)
                        {
                            closestVertex = pOtherVertex;
                            minGap = gap;
                        }
                    }
                }
            }
            return (closestVertex);
        }

        /// <summary>
        /// Joins two distinct vertices at different points with a straight gap-bridge path and its
        /// partner, both flagged as bridges. It returns null when the vertex cannot take the path
        /// or no partner can be made; in the latter case the bridge is released again.
        /// </summary>
        private RegionPath createBridge(RegionVertex pStartVertex, RegionVertex pEndVertex )
        {
            if (pEndVertex == null || pStartVertex == null
                || pStartVertex == pEndVertex
                || pStartVertex.point().isEqualTo(pEndVertex.point(), m_Tolerance))
            {
                return null;
            }

            RegionPath pBridge = new RegionPath(new RegionSegment(new RegionBridgeCurve(pStartVertex.point(), pEndVertex.point()), m_Tolerance, IRegionBuilder.Curve.Dir.kForward), m_Tolerance);
            pBridge.setAsGapBridge(true);

            if (!pStartVertex.attachPath(pBridge, pEndVertex))
            {
                return null;
            }

            if (pBridge.createPartner(m_Tolerance) != IRegionBuilder.ErrorCode.eOk)
            {
                var pPartner = pBridge.partner();

                pStartVertex.releasePath(pBridge);

                return null;
            }

            if (pBridge.partner() != null)
            {
                pBridge.partner().setAsGapBridge(true);
            }

            return pBridge;
        }

        /// <summary>
        /// Deep-copies both path lists. Only cloned segments, extents, tolerance and path class are
        /// carried over to each copy. The working extents are saved with the open list.
        /// </summary>
        private void backupPaths()
        {
            if (m_PathList.Count() > 0)
            {
                if (m_pPathListBackup == null)
                {
                    m_pPathListBackup = new RegionPathList();
                }
                else
                {
                    m_pPathListBackup.clear();
                }

                for (var cur = m_PathList.First; cur != null; cur = cur.Next)
                {
                    RegionPath pOriginalPath = cur.Value;
                    if (pOriginalPath != null)
                    {
                        var pNewPath = new RegionPath();
                        for (var cur1 = pOriginalPath.First; cur1 != null; cur1 = cur1.Next)
                        {
                            RegionSegment pSegment1 = cur1.Value;
                            pNewPath.push_back(pSegment1.clone());
                        }

                        pNewPath.setExtents(pOriginalPath.extents());
                        pNewPath.setTolerance(pOriginalPath.tolerance());
                        pNewPath.setPathClass(pOriginalPath.pathClass());
                        m_pPathListBackup.push_back(pNewPath);
                    }
                }
                m_ExtentsBackup = new RegionExtents(m_Extents);
            }

            if (m_ClosedPathList.Count() > 0)
            {
                if (m_pClosedPathListBackup == null)
                {
                    m_pClosedPathListBackup = new RegionPathList();
                }
                else
                {
                    m_pClosedPathListBackup.clear();
                }

                for (var cur = m_ClosedPathList.First; cur != null; cur = cur.Next)
                {
                    RegionPath pOriginalPath = cur.Value;
                    if (pOriginalPath != null)
                    {
                        var pNewPath = new RegionPath();
                        for (var cur1 = pOriginalPath.First; cur1 != null; cur1 = cur1.Next)
                        {
                            RegionSegment pSegment1 = cur1.Value;
                            pNewPath.push_back(pSegment1.clone());
                        }
                        pNewPath.setExtents(pOriginalPath.extents());
                        pNewPath.setTolerance(pOriginalPath.tolerance());
                        pNewPath.setPathClass(pOriginalPath.pathClass());
                        m_pClosedPathListBackup.push_back(pNewPath);
                    }
                }
            }
        }

        /// <summary>
        /// Looks for another dangling vertex within gapLimit plus 1e-6 of a dangling vertex. The
        /// joining segment must not run along the vertex's own start direction or against the
        /// other's, and at least one nearby path must exist, none of which crosses it. The first
        /// such vertex is returned through pOtherVertex.
        /// </summary>
        private bool isGap(RegionVertex pVertex, double gapLimit, ref RegionVertex pOtherVertex )
        {
            pOtherVertex = null;

            if (pVertex != null && pVertex.numOfPaths() == 1 && m_PathList.Count() != 0
                && !CommonTol.isZero(gapLimit, 1.0e-6))
            {
                double distance = gapLimit + 1.0e-6;

                RegionVector2D diExt = new RegionVector2D(gapLimit, gapLimit);
                RegionExtents searchExtents = new RegionExtents(pVertex.point() - diExt, pVertex.point() + diExt);
                var danglingVertices = new RegionVertexList(searchExtents, null);
                if (findDanglingPathVertices(ref danglingVertices, searchExtents))
                {
                    if (danglingVertices.Count() != 0)
                    {
                        RegionVertex pCurrVertex = null;
                        for (var cur = danglingVertices.First; cur != null; cur = cur.Next)
                        {
                            pCurrVertex = cur.Value;
                            if (pVertex.point().distanceTo(pCurrVertex.point()) < distance)
                            {
                                var proximityTestingLineSeg = new RegionLineSeg(pVertex.point(), pCurrVertex.point());

                                var normalVec = new RegionVector2D();
                                pVertex.firstPath().getStartDerivatives(ref normalVec);
                                if (!proximityTestingLineSeg.direction().isCodirectionalTo(normalVec, null))
                                {
                                    pCurrVertex.firstPath().getStartDerivatives(ref normalVec);
                                    if (!proximityTestingLineSeg.direction().isCodirectionalTo(-normalVec))
                                    {
                                        //Guarantee that no paths cross the scalar point

                                        RegionPathList tmpPathList = new RegionPathList();
                                        // The test segment is shortened by the real tolerance so
                                        // paths ending at the two vertices do not count as
                                        // crossings.
                                        proximityTestingLineSeg.shrink(m_Tolerance.equalReal());
                                        if (m_PathList.select(proximityTestingLineSeg.getOrthoExtents(), ref tmpPathList, null) > 0)
                                        {
                                            if (tmpPathList.Count() > 0)
                                            {
                                                var hasFoundIrsOnTestingLine = false;
                                                for (var cur1 = tmpPathList.First; cur1 != null; cur1 = cur1.Next)
                                                {
                                                    if (cur1.Value.isIntersectingWith(proximityTestingLineSeg, m_Tolerance ))
                                                    {
                                                        hasFoundIrsOnTestingLine = true;
                                                        break;
                                                    }
                                                }
                                                if (hasFoundIrsOnTestingLine == false)
                                                {
                                                    pOtherVertex = pCurrVertex;
                                                    return true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Closes small gaps in stages. Recorded point pairs are merged or bridged first. With a
        /// user gap tolerance, nearby dangling pairs are then snapped by extending arcs or lines.
        /// Remaining dangling vertices are next merged with, bridged to, or connected by splitting
        /// the nearest path within gapLimit. In recompute mode, branching vertices are bridged to
        /// nearby paths. Finally, open paths that start and end on one vertex become closed paths.
        /// </summary>
        private void coverGaps(double gapLimit)
        {
            // No open paths, no vertices, or a gap limit of about zero: nothing to do.
            if (m_PathList.Count() == 0 || m_pVertices == null || CommonTol.isZero(gapLimit, 1e-6))
            {
                return;
            }

            if (m_UnmatchedPoints.Count() != 0)
            {
                // Pairs closer than min(gapLimit, 1e-5) merge into one vertex, e.g. 1e-5 for a
                // limit of 0.004; farther pairs, or failed merges, get a bridge.
                double shortestDist = Math.Min(gapLimit, 1.0e-5);
                for (int i = 0; i < m_UnmatchedPoints.Count(); i++)
                {
                    var opening = m_UnmatchedPoints[i];

                    var startVertex = m_pVertices.findVertex(opening.startPoint(), null);
                    var endVertex = m_pVertices.findVertex(opening.endPoint(), null);

                    if (startVertex != null && endVertex != null)
                    {
                        if (startVertex.point().distanceTo(endVertex.point()) < shortestDist )
                        {
                            var pathsToRefresh = new LinkedList<RegionPath>();
                            if (endVertex.mergeTo(startVertex, ref pathsToRefresh))
                            {
                                if (pathsToRefresh.Count() > 0)
                                {
                                    RegionPath pClosedPath = null;
                                    foreach (var pPath in pathsToRefresh)
                                    {
                                        if (pPath.startVertex() == null && pPath.endVertex() == null)
                                        {
                                            var pPartner = pPath.partner();
                                            pClosedPath = null;
                                        }
                                    }
                                    pathsToRefresh.Clear();
                                }

                                m_pVertices.remove(endVertex);
                                endVertex.release(false);
                                continue;
                            }
                        }

                        var bridge = createBridge(startVertex, endVertex);

                        if (bridge != null)
                        {
                            m_PathList.push_back(bridge);
                        }
                    }
                }
            }

            var danglingVertices = new RegionVertexList(m_Extents, null);
            var finalVertices = new RegionVertexList(m_Extents, null);

            if (findDanglingPathVertices(ref danglingVertices, m_Extents) && danglingVertices.Count() != 0 )
            {
                // With a user gap tolerance, each dangling vertex is paired with the nearest
                // dangling vertex in a ±1.75 × gapLimit square, e.g. ±0.0175 for 0.01. Pairs
                // closer than 10 × the point tolerance are set aside for the merge stage below.
                if (m_HPGAPTOL > 0)
                {
                    var limit = 1.75 * gapLimit;
                    var diExt = new RegionVector2D( limit, limit );
                    var proximity = 10.0 * m_Tolerance.equalPoint();
                    RegionVertex pCurrVertex = null, pOtherVertex = null;

                    try
                    {
                        while (danglingVertices.Count() != 0)
                        {
                            pCurrVertex = danglingVertices.First();
                            danglingVertices.pop_front();
                            if (pCurrVertex != null)
                            {
                                RegionExtents searchExtents = new RegionExtents(pCurrVertex.point() - diExt, pCurrVertex.point() + diExt);
                                var searchedVertices = new RegionVertexList(searchExtents, null);
                                if (danglingVertices.getVertices(searchExtents, ref searchedVertices) != 0)
                                {
                                    pOtherVertex = null;
                                    var gap = 0.0;
                                    var minGap = 1e25;

                                    foreach ( var pCurrentVertex in searchedVertices)
                                    {
                                        gap = pCurrVertex.point().distanceTo(pCurrentVertex.point());
                                        if (gap < minGap)
                                        {
                                            pOtherVertex = pCurrentVertex;
                                            minGap = gap;
                                        }
                                    }

                                    if (gap > limit + m_Tolerance.equalPoint())
                                    {
                                        continue;
                                    }

                                    danglingVertices.remove(pOtherVertex);
                                    if (gap < proximity)
                                    {
                                        finalVertices.push_back(pCurrVertex);
                                        finalVertices.push_back(pOtherVertex);
                                        pOtherVertex = null;
                                        pCurrVertex = null;
                                    }
                                    else
                                    {
                                        // The end segments compared are the first segments of each
                                        // vertex path's partner.
                                        var firstSeg = pCurrVertex.firstPath().partner().firstSegment();
                                        var secondSeg = pOtherVertex.firstPath().partner().firstSegment();

                                        // Two arcs on one circle (same centre, equal radius): the
                                        // second arc is extended to reach the first vertex, the
                                        // other vertex's path moves onto the first vertex, and the
                                        // other vertex is removed. Different radii send the pair
                                        // to the merge stage.
                                        if (firstSeg.geometry().type() == RegionEntity.Type.kCircArc
                                            && secondSeg.geometry().type() == RegionEntity.Type.kCircArc)
                                        {
                                            var firstCircle = (RegionCircArc)firstSeg.geometry();
                                            var secondCircle = (RegionCircArc)secondSeg.geometry();
                                            if (firstCircle.center().isEqualTo(secondCircle.center(), m_Tolerance))
                                            {
                                                if (CommonTol.EqualDouble(firstCircle.radius(), secondCircle.radius(), m_Tolerance.equalPoint()))
                                                {
                                                    secondCircle.extend(0.0, gapLimit, m_Tolerance);
                                                    var param = secondCircle.paramOf(pCurrVertex.point());
                                                    var increment = param - secondSeg.end();
                                                    secondSeg.setEnd(param);
                                                    secondSeg = pOtherVertex.firstPath().firstSegment();
                                                    secondSeg.setStart(secondSeg.start() - increment);
                                                    pOtherVertex.firstPath().updateExtents(false);
                                                    pOtherVertex.firstPath().partner().updateExtents(false);
                                                    RegionPath pOtherPath = pOtherVertex.firstPath();
                                                    pOtherVertex.detachPath(pOtherPath);
                                                    pCurrVertex.attachPath(pOtherPath, true);
                                                    m_pVertices.remove(pOtherVertex);
                                                    m_NumOfVertices--;
                                                    pOtherVertex = null;

                                                    continue;
                                                }
                                                else
                                                {
                                                    finalVertices.push_back(pCurrVertex);
                                                    finalVertices.push_back(pOtherVertex);
                                                    pOtherVertex = null;
                                                    pCurrVertex = null;
                                                    continue;
                                                }
                                            }
                                        } 
                                        else if (firstSeg.geometry().type() == RegionEntity.Type.kEllipArc
                                                && secondSeg.geometry().type() == RegionEntity.Type.kEllipArc)
                                        {
                                            var firstEllipse = (RegionEllipArc)firstSeg.geometry();
                                            var secondEllipse = (RegionEllipArc)secondSeg.geometry();
                                            // Ellipse arcs need the same centre, parallel axes and
                                            // equal radii to be joined the same way. Mismatched
                                            // centres or axes fall through to the intersection
                                            // test, and mismatched radii go to the merge stage.
                                            if (!firstEllipse.center().isEqualTo(secondEllipse.center(), m_Tolerance)
                                                || !firstEllipse.majorAxis().isParallelTo(secondEllipse.majorAxis(), m_Tolerance)
                                                || !firstEllipse.minorAxis().isParallelTo(secondEllipse.minorAxis(), m_Tolerance))
                                            {

                                            }
                                            else if (CommonTol.EqualDouble(firstEllipse.majorRadius(), secondEllipse.majorRadius(), m_Tolerance.equalPoint())
                                                && CommonTol.EqualDouble(firstEllipse.minorRadius(), secondEllipse.minorRadius(), m_Tolerance.equalPoint()))
                                            {
                                                secondEllipse.extend(0.0, gapLimit, m_Tolerance);
                                                var param = secondEllipse.paramOf(pCurrVertex.point(), null);
                                                var increment = param - secondSeg.end();
                                                secondSeg.setEnd(param);
                                                secondSeg = pOtherVertex.firstPath().firstSegment();
                                                secondSeg.setStart(secondSeg.start() - increment);
                                                pOtherVertex.firstPath().updateExtents(false);
                                                pOtherVertex.firstPath().partner().updateExtents(false);
                                                RegionPath pOtherPath = pOtherVertex.firstPath();
                                                pOtherVertex.detachPath(pOtherPath);
                                                pCurrVertex.attachPath(pOtherPath, true);
                                                m_pVertices.remove(pOtherVertex);
                                                m_NumOfVertices--;
                                                pOtherVertex = null;

                                                continue;
                                            }
                                            else
                                            {
                                                finalVertices.push_back(pCurrVertex);
                                                finalVertices.push_back(pOtherVertex);
                                                pOtherVertex = null;
                                                pCurrVertex = null;
                                                continue;
                                            }
                                        }
                                        else if (firstSeg.geometry().type() == RegionEntity.Type.kLineSeg
                                                && secondSeg.geometry().type() == RegionEntity.Type.kLineSeg)
                                        {
                                            var firstLine = (RegionLineSeg)firstSeg.geometry();
                                            var secondLine = (RegionLineSeg)secondSeg.geometry();
                                            // Collinear lines are joined by extending the second
                                            // line to the first vertex, but only when that moves
                                            // its end forward; a negative increment skips the
                                            // pair.
                                            if (firstLine.isColinearTo(secondLine, m_Tolerance))
                                            {
                                                secondLine.extend(0.0, gapLimit, m_Tolerance);
                                                var param = secondLine.paramOf(pCurrVertex.point());
                                                var increment = param - secondSeg.end();

                                                if (increment < 0.0)
                                                {
                                                    continue;
                                                }
                                                else
                                                {
                                                    secondSeg.setEnd(param);
                                                    secondSeg = pOtherVertex.firstPath().firstSegment();
                                                    secondSeg.setStart(secondSeg.start() - increment);
                                                    pOtherVertex.firstPath().updateExtents(false);
                                                    pOtherVertex.firstPath().partner().updateExtents(false);
                                                    RegionPath pOtherPath = pOtherVertex.firstPath();
                                                    pOtherVertex.detachPath(pOtherPath);
                                                    pCurrVertex.attachPath(pOtherPath, true);
                                                    m_pVertices.remove(pOtherVertex);
                                                    m_NumOfVertices--;
                                                    pOtherVertex = null;
                                                }
                                            }
                                        }

                                        // Otherwise both end segments are extended by gapLimit and
                                        // intersected. When they meet beyond both segments'
                                        // starts, the first vertex moves to the crossing, both
                                        // segments are trimmed to it, and the other vertex's path
                                        // moves onto the first vertex. Otherwise the pair goes to
                                        // the merge stage.
                                        firstSeg.extendEndPoint(gapLimit);
                                        secondSeg.extendEndPoint(gapLimit);
                                        var iRs = new RegionCurveCurveInt(firstSeg.geometry(), secondSeg.geometry(), m_Tolerance);
                                        if (iRs.numIntPoints() != 0)
                                        {
                                            var first = 0.0;
                                            var second = 0.0;

                                            iRs.getIntParams(0, ref first, ref second);
                                            if (first > firstSeg.start() && second > secondSeg.start())
                                            {
                                                var pt = firstSeg.geometry().evalPoint(first);
                                                pCurrVertex.setPoint(pt);
                                                m_Extents.extend(pt);
                                                var increment = first - firstSeg.end();
                                                firstSeg.setEnd(firstSeg.end() + increment);
                                                pCurrVertex.firstPath().firstSegment().setStart(pCurrVertex.firstPath().firstSegment().start() - increment);
                                                pCurrVertex.firstPath().updateExtents(false);
                                                pCurrVertex.firstPath().partner().updateExtents(false);
                                                increment = second - secondSeg.end();
                                                secondSeg.setEnd(secondSeg.end() + increment);
                                                pOtherVertex.firstPath().firstSegment().setStart(pOtherVertex.firstPath().firstSegment().start() - increment);
                                                pOtherVertex.firstPath().updateExtents(false);
                                                pOtherVertex.firstPath().partner().updateExtents(false);
                                                RegionPath pOtherPath = pOtherVertex.firstPath();
                                                pOtherVertex.detachPath(pOtherPath);
                                                pCurrVertex.attachPath(pOtherPath, true);
                                                m_pVertices.remove(pOtherVertex);
                                                m_NumOfVertices--;
                                                pOtherVertex = null;
                                            }
                                            else
                                            {
                                                finalVertices.push_back(pCurrVertex);
                                                finalVertices.push_back(pOtherVertex);
                                                pOtherVertex = null;
                                                pCurrVertex = null;
                                            }
                                        }
                                        else
                                        {
                                            finalVertices.push_back(pCurrVertex);
                                            finalVertices.push_back(pOtherVertex);
                                            pOtherVertex = null;
                                            pCurrVertex = null;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // On any exception, the pair in hand and every unprocessed dangling vertex
                        // go on to the next stage.
                        if (pCurrVertex != null)
                        {
                            finalVertices.push_back(pCurrVertex);
                        }
                        if (pOtherVertex != null)
                        {
                            finalVertices.push_back(pOtherVertex);
                        }
                        finalVertices.append(danglingVertices);
                    }

                    // The next stage works only on what was set aside; if nothing was, gap
                    // covering ends here, skipping the later stages.
                    if (finalVertices.Count() != 0)
                    {
                        danglingVertices = finalVertices;
                        finalVertices = new RegionVertexList(m_Extents, null);
                    }
                    else
                    {
                        return;
                    }
                }

                // Each dangling vertex is matched with its nearest dangling vertex. Within the
                // point tolerance they merge. Within gapLimit plus tolerance they are bridged,
                // unless the link runs along either path's start direction (1e-3 tolerance); if
                // the first vertex lies on the other's path, they merge instead.
                RegionVertex currVertex = null;
                var cur = danglingVertices.First;
                while (cur != null)
                {
                    currVertex = cur.Value;
                    double gap = 0.0;
                    var otherVertex = danglingVertices.findClosestVertex(currVertex, ref gap, false);
                    if (otherVertex != null)
                    {
                        if (currVertex.numOfPaths() == 1 && otherVertex.numOfPaths() == 1)
                        {
                            gap = currVertex.point().distanceTo(otherVertex.point());
                            if (gap < m_Tolerance.equalPoint())
                            {
                                var vertexPathsToRefresh = new LinkedList<RegionPath>();
                                if (currVertex.mergeTo(otherVertex, ref vertexPathsToRefresh))
                                {
                                    if (vertexPathsToRefresh.Count() > 0)
                                    {
                                        RegionPath pClosedPath = null;
                                        foreach (var pPath in vertexPathsToRefresh)
                                        {
                                            if (pPath.startVertex() == null && pPath.endVertex() == null)
                                            {
                                                var pPartner = pPath.partner();
                                                pClosedPath = null;
                                            }
                                        }
                                        vertexPathsToRefresh.Clear();
                                    }
                                    m_pVertices.remove(currVertex);
                                    cur = danglingVertices.erase(cur);
                                    currVertex.release(false);
                                    continue;
                                }
                            }
                            else if (gap < m_Tolerance.equalPoint() + gapLimit)
                            {
                                var lineSeg = new RegionLineSeg(currVertex.point(), otherVertex.point());
                                var tempTol = new CommonTol(1.0e-8, 1.0e-3, 1.0e-3);
                                var currStartDir = new RegionVector2D();
                                var otherStartDir = new RegionVector2D();
                                currVertex.firstPath().getStartDerivatives(ref currStartDir);

                                if (lineSeg.direction().isCodirectionalTo(currStartDir, tempTol))
                                {
                                    cur = cur.Next;
                                    continue;
                                }
                                else
                                {
                                    otherVertex.firstPath().getStartDerivatives(ref otherStartDir);
                                    if (lineSeg.direction().isCodirectionalTo(-otherStartDir, tempTol)
                                        || currVertex.firstPath().endVertex() == otherVertex.firstPath().endVertex()
                                        && (currStartDir.angleTo(lineSeg.direction()) < 1.0e-3
                                           || lineSeg.direction().angleTo(-otherStartDir) < 1.0e-3))
                                    {
                                        cur = cur.Next;
                                        continue;
                                    }
                                    else
                                    {
                                        if (otherVertex.firstPath().isOn(currVertex.point()) == true)
                                        {
                                            var pathsToRefresh = new LinkedList<RegionPath>();
                                            if (currVertex.mergeTo(otherVertex, ref pathsToRefresh))
                                            {
                                                if (pathsToRefresh.Count() > 0)
                                                {
                                                    for (var cur1 = pathsToRefresh.First; cur1 != null; cur1 = cur1.Next)
                                                    {
                                                        RegionPath pClosedPath = cur1.Value;
                                                        deletePath(ref pClosedPath);
                                                    }
                                                    pathsToRefresh.Clear();
                                                }
                                                m_pVertices.remove(currVertex);
                                                cur = danglingVertices.erase(cur);
                                                currVertex.release(false);
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            var pBridge = createBridge(currVertex, otherVertex);

                                            if (pBridge != null)
                                            {
                                                m_PathList.push_back(pBridge);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Vertices not merged away are kept for the path search.
                    finalVertices.push_back(currVertex);
                    cur = cur.Next;
                }

                // Vertices that gained a second path through a bridge are no longer dangling and
                // are dropped.
                var curn = finalVertices.First;
                while (curn != null)
                {
                    if (curn.Value.numOfPaths() > 1)
                    {
                        curn = finalVertices.erase(curn);
                    }
                    else
                    {
                        curn = curn.Next;
                    }
                }

                // Search half-size is gapLimit plus the point tolerance, e.g. 0.01 + 1e-6.
                double doubleTol = gapLimit + m_Tolerance.equalPoint();
                RegionVector2D tolerance = new RegionVector2D(doubleTol, doubleTol);

                if (finalVertices.Count() != 0)
                {
                    var validDangleVertexExtents = new RegionExtents();
                    for (var cur4 = finalVertices.First; cur4 != null; cur4 = cur4.Next)
                    {
                        RegionVertex pVertex2 = cur4.Value;
                        validDangleVertexExtents = validDangleVertexExtents.unitedWith(new RegionExtents(pVertex2.point() - tolerance, pVertex2.point() + tolerance));
                    }

                    // Candidate paths near any remaining dangling vertex are gathered from
                    // m_PathList and, when it has entries, from m_ClosedPathList.
                    int totalSearchedPathLists = m_ClosedPathList.Count() != 0 ? 2 : 1;

                    var refinedPathList = new RegionPathList();

                    for (int i = 0; i < totalSearchedPathLists; i++)
                    {
                        if (i == 0)
                        {
                            m_PathList.select(validDangleVertexExtents, ref refinedPathList, m_Tolerance);
                        }
                        else
                        {
                            var tmpRefinedPathList = new RegionPathList();
                            if (m_ClosedPathList.select(validDangleVertexExtents, ref tmpRefinedPathList, m_Tolerance) > 0)
                            {
                                refinedPathList.append(tmpRefinedPathList);
                            }
                        }
                    }

                    if (refinedPathList.Count() == 0)
                    {
                        return;
                    }

                    RegionVertex pCurrentVertex = null;
                    for (var cur4 = finalVertices.First; cur4 != null; cur4 = cur4.Next)
                    {
                        pCurrentVertex = cur4.Value;
                        if (pCurrentVertex.numOfPaths() <= 1)
                        {
                            var center = pCurrentVertex.point();
                            tolerance.set(doubleTol, doubleTol);
                            var pSelectionList = refinedPathList;
                            RegionPathList tmpSelectedPathList;
                            RegionPoint2D closestIntersection;
                            RegionPath pClosedPath;
                            // Narrows the candidates by halving the search square until the
                            // selection stops shrinking or holds fewer than two paths; the last
                            // halving is then undone.
                            for (tmpSelectedPathList = new RegionPathList(); pSelectionList.select(new RegionExtents(center - tolerance, center + tolerance), ref tmpSelectedPathList, m_Tolerance) > 0;
                                    pSelectionList = tmpSelectedPathList, tolerance *= 0.5)
                            {
                                var tmpCnt = tmpSelectedPathList.Count();
                                if (tmpCnt == pSelectionList.Count() ||  tmpCnt < 2)
                                {
                                    break;
                                }
                            }

                            tolerance *= (2.0);
                            // The vertex's own path and its partner are excluded before finding
                            // the nearest path.
                            if (pCurrentVertex.firstPath().partner() != null)
                            {
                                pSelectionList.remove(pCurrentVertex.firstPath().partner());
                            }

                            pSelectionList.remove(pCurrentVertex.firstPath());

                            closestIntersection = new RegionPoint2D();
                            pClosedPath = pSelectionList.findNearestPath(pCurrentVertex, tolerance.length(), ref closestIntersection);
                            if (pClosedPath != null)
                            {
                                bool bClosed = pClosedPath.hasSeam();
                                RegionPath pBridge = null;

                                double distance2 = pCurrentVertex.point().distanceTo(closestIntersection);

                                // A nearest point beyond gapLimit is ignored. A point on the
                                // path's start or end vertex reuses that vertex. Otherwise the
                                // path is split there, a seamless closed path first getting a seam
                                // vertex, and the new piece and vertex join the graph before the
                                // bridge is built.
                                if (distance2 > m_Tolerance.equalPoint())
                                {
                                    if (distance2 > gapLimit)
                                    {
                                        continue;
                                    }

                                    RegionVertex pEndVertex2 = null;
                                    if (pClosedPath.startVertex() != null && closestIntersection.isEqualTo(pClosedPath.startVertex().point(), m_Tolerance))
                                    {
                                        pEndVertex2 = pClosedPath.startVertex();
                                    }
                                    else if (pClosedPath.endVertex() != null && closestIntersection.isEqualTo(pClosedPath.endVertex().point(), m_Tolerance))
                                    {
                                        pEndVertex2 = pClosedPath.endVertex();
                                    }
                                    else
                                    {
                                        if (pClosedPath.isClosed() && pClosedPath.hasSeam())
                                        {
                                            if (pClosedPath.startVertex() == null && pClosedPath.endVertex() == null)
                                            {
                                                RegionPoint2D ssp, sep;
                                                ssp = new RegionPoint2D();
                                                sep = new RegionPoint2D();

                                                pClosedPath.getEndPoints(ref ssp, ref sep);
                                                RegionPath pPartnerFeature = null;
                                                RegionVertex pSeamVertex = getVertex(ssp, m_Tolerance);
                                                if (pSeamVertex == null)
                                                {
                                                    pSeamVertex = new RegionVertex(ssp);

                                                }
                                                else
                                                {
                                                    var p3 = new LinkedList<RegionPath>();
                                                    if (pSeamVertex.findPaths(pSeamVertex, ref p3))
                                                    {
                                                        for (var knt = p3.First; knt != null; knt = knt.Next)
                                                        {
                                                            RegionPath pPartnerFeature2 = knt.Value;
                                                            if (pClosedPath.isFullOverlapWith(pPartnerFeature2, m_Tolerance))
                                                            {
                                                                pPartnerFeature = pPartnerFeature2;
                                                                break;
                                                            }
                                                        }
                                                    }

                                                    if (pPartnerFeature != null)
                                                    {
                                                        pClosedPath = pPartnerFeature;
                                                    }
                                                }

                                                if (pPartnerFeature == null)
                                                {
                                                    pClosedPath.setStartVertex(pSeamVertex);
                                                    pClosedPath.setEndVertex(pSeamVertex);
                                                    pSeamVertex.attachPath(pClosedPath, true);
                                                }
                                            }
                                        }
                                        if (pClosedPath.startVertex() != null && pClosedPath.endVertex() != null)
                                        {
                                            if (!pClosedPath.split(closestIntersection, ref pBridge, ref pEndVertex2, m_Tolerance ))
                                            {
                                                continue;
                                            }

                                            // A closed path that gained its seam here moves to the
                                            // open list with a partner.
                                            if (!bClosed && pClosedPath.isClosed() && pClosedPath.hasSeam())
                                            {
                                                if (pClosedPath.partner() == null)
                                                {
                                                    pClosedPath.createPartner(m_Tolerance);
                                                }

                                                m_ClosedPathList.remove(pClosedPath);
                                                m_PathList.push_back(pClosedPath);
                                            }

                                            if (pBridge != null)
                                            {
                                                if (pBridge.partner() == null)
                                                {
                                                    pBridge.createPartner(m_Tolerance);
                                                }
                                                m_PathList.push_back(pBridge);
                                                refinedPathList.push_back(pBridge);
                                            }
                                            m_pVertices.push_back(pEndVertex2);
                                        }
                                        else
                                        {
                                            pEndVertex2 = null;
                                        }
                                    }

                                    if (pEndVertex2 != null)
                                    {
                                        pBridge = createBridge(pCurrentVertex, pEndVertex2);

                                        if (pBridge != null)
                                        {
                                            m_PathList.push_back(pBridge);
                                            refinedPathList.push_back(pBridge);
                                        }
                                    }
                                }
                                else if (pClosedPath.split(pCurrentVertex, ref pBridge, m_Tolerance))
                                {
                                    // When the vertex already lies on the path, the path is split
                                    // at the vertex itself and the new piece joins both lists.
                                    if (pBridge != null)
                                    {
                                        if (pBridge.partner() == null)
                                        {
                                            pBridge.createPartner(m_Tolerance);
                                        }
                                        m_PathList.push_back(pBridge);
                                        refinedPathList.push_back(pBridge);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Recompute only: each vertex without exactly one path looks for the nearest path
            // within the visual gap. Targets inside the path are used unless the connecting line
            // runs within 10° of the path there. The vertex's own paths are split where the line
            // crosses them nearer the target, the target path is split, and a bridge joins the
            // two.
            if (m_Operation == Operation.kRecomputeRegion)
            {
                for (var cur4 = m_pVertices.First; cur4 != null; cur4 = cur4.Next)
                {
                    var pCurrentVertex2 = cur4.Value;
                    if (pCurrentVertex2.numOfPaths() != 1)
                    {
                        pCurrentVertex2.extents().swell(m_VisualGapTol);
                        RegionVertex pOtherVertex2 = null;
                        var pPathsToSearch = new LinkedList<RegionPath>();
                        pCurrentVertex2.getPaths(ref pPathsToSearch);
                        var pathListToSearch = m_PathList;
                        pathListToSearch.subtract(pPathsToSearch);
                        var iPoint = new RegionPoint2D();

                        var pClosedPath = pathListToSearch.findNearestPath(pCurrentVertex2, m_VisualGapTol, ref iPoint);
                        if (pClosedPath != null)
                        {
                            if (!iPoint.isEqualTo(pClosedPath.startVertex().point(), m_Tolerance)
                                && !iPoint.isEqualTo(pClosedPath.endVertex().point(), m_Tolerance))
                            {
                                var dir = new RegionVector2D();
                                var diff = iPoint - pCurrentVertex2.point();
                                pClosedPath.isOn(iPoint, ref dir);
                                if (diff.angleTo(dir) < Math.PI / 18.0)
                                {
                                    continue;
                                }

                                {
                                    var line = new RegionLine(pCurrentVertex2.point(), iPoint);
                                    var dToIntPt = iPoint.distanceTo(pCurrentVertex2.point());
                                    RegionPath pathToSplit = null;
                                    RegionPoint2D ipointOnPath = new RegionPoint2D();


                                    for (var cur1 = pPathsToSearch.First; cur1 != null; cur1 = cur1.Next)
                                    {
                                        var pPath = cur1.Value;
                                        var points = new CommonArray<RegionPoint2D>();
                                        if (pPath.getIntersections(line, ref points))
                                        {
                                            for (int i = 0; i < points.Count(); i++)
                                            {
                                                var dist = iPoint.distanceTo(points[i]);
                                                if (dist < dToIntPt)
                                                {
                                                    pathToSplit = pPath;
                                                    dToIntPt = dist;
                                                    ipointOnPath = points[i];
                                                }
                                            }
                                        }
                                    }

                                    RegionPath pTempPath = null;
                                    if (pathToSplit != null)
                                    {
                                        if (ipointOnPath.isEqualTo(iPoint, m_Tolerance))
                                        {
                                            continue;
                                        }

                                        if (pathToSplit.split(ipointOnPath, ref pTempPath, ref pCurrentVertex2, null))
                                        {
                                            m_PathList.push_back(pTempPath);
                                        }
                                    }

                                    if (pClosedPath.split(iPoint, ref pTempPath, ref pOtherVertex2, null))
                                    {
                                        m_PathList.push_back(pTempPath);
                                        pTempPath = createBridge(pCurrentVertex2, pOtherVertex2);
                                        if (pTempPath != null)
                                        {
                                            m_PathList.push_back(pTempPath);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Open paths whose start and end vertex coincide are released from that vertex with
            // their partners, closed with a seam, and added to the closed list.
            if (m_PathList.Count() > 0)
            {
                var cur = m_PathList.First;
                while (cur != null)
                {
                    RegionPath pCurrPath = cur.Value;
                    if (pCurrPath != null && pCurrPath.startVertex() != null && pCurrPath.startVertex() == pCurrPath.endVertex())
                    {
                        var pPartner = pCurrPath.partner();
                        pCurrPath.startVertex().releasePath(pCurrPath);
                        if (pPartner != null)
                        {
                            pCurrPath.startVertex().releasePath(pPartner);
                        }
                        pCurrPath.closePathWithSeam();
                        m_ClosedPathList.push_back(pCurrPath);
                    }

                    cur = cur.Next;
                }
            }
        }

        /// <summary>
        /// Reports whether the search can stop. That is the case when a main region exists, or when
        /// an outer path exists and either no open paths remain, kIgnore applies and the outer path
        /// is marked kOuter, or kOuter applies and every open path lies inside some closed
        /// candidate.
        /// </summary>
        private bool isDone()
        {
            if (m_pMainRegion != null)
            {
                return (true);
            }

            if (m_pOuterPath != null)
            {
                if (m_PathList.Count() == 0)
                {
                    return (true);
                }
                if (m_IslandDetection == IRegionBuilder.IslandDetection.kIgnore)
                {
                    if (m_pOuterPath.pathClass() == RegionPath.PathClass.kOuter)
                    {
                        return (true);
                    }
                }
                else if (m_IslandDetection == IRegionBuilder.IslandDetection.kOuter)
                {
                    if (m_PathList.Count() == 0)
                    {
                        return (true);
                    }
                    else if (m_ClosedPathList.Count() > 0)
                    {
                        CommonTol tol = new CommonTol();
                        for (var cur = m_PathList.First; cur != null; cur = cur.Next)
                        {
                            var pPath = cur.Value;
                            if (isNotEnclosedByAnyClosedPath(pPath, tol))
                            {
                                return (false);
                            }
                        }
                        return (true);
                    }
                }
            }

            return (false);
        }

        /// <summary>
        /// Resets the working state, keeping backups, then moves each backup list back into the
        /// working list and drops it, and restores the saved extents.
        /// </summary>
        private void restoreData()
        {
            reset();

            if (m_pPathListBackup != null)
            {
                m_PathList.SelfCopyOperator(m_pPathListBackup);
                m_pPathListBackup.clear();
                m_pPathListBackup = null;
            }
            if (m_pClosedPathListBackup != null)
            {
                m_ClosedPathList.SelfCopyOperator(m_pClosedPathListBackup);
                m_pClosedPathListBackup.clear();
                m_pClosedPathListBackup = null;
            }
            m_Extents = new RegionExtents(m_ExtentsBackup);
        }

        /// <summary>
        /// True unless some closed candidate's box contains the path's box and the path's interior
        /// point lies inside that candidate.
        /// </summary>
        private bool isNotEnclosedByAnyClosedPath(RegionPath pPath, CommonTol tol)
        {
            RegionExtents ext = pPath.extents();
            for (var cur = m_ClosedPathList.First; cur != null; cur = cur.Next)
            {
                RegionPath pClosedPath = cur.Value;
                if (pClosedPath.extents().contains(ext, tol.equalReal())
                    && pClosedPath.classifyPoint(pPath.getInteriorPoint(), tol) == RegionPath.PosClass.kInPath)
                {
                    return (false);
                }
            }
            return (true);
        }

        private void createPathEntities(System.Collections.Generic.LinkedList<RegionPath> pathList, RegionBuilder.IcString layer, int color, RegionBuilder.IcString desc)
        {
        }

        /// <summary>
        /// Converts boundary segments to hatch edges through HatchTools.appendEdgeToArray. It
        /// gathers the distinct, non-null object ids of source curves that are not gap bridges.
        /// Returns whether appendEdgeToArray returned 0 for any segment.
        /// </summary>
        private static bool boundaryToEdgeArray(CommonArray<IRegionBuilder.Segment> boundary, ref CommonArray<Curve2d> edgeArray, ref CommonArray<ObjectID> usedObjectsId)
        {
            bool bSimpleCurveExist = false;
            bool bIsFirstSegment = true;
            for (int i = 0, iMaxNum = boundary.Count(); i < iMaxNum; i++)
            {
                var spSegement = boundary.at(i);
                var spIrsCrv = spSegement.curve();
                Curve2d pCurve = spSegement.asGeCurve();

                if (pCurve != null)
                {
                    if (HatchTools.appendEdgeToArray(pCurve, ref edgeArray, ref bIsFirstSegment) == 0)
                    {
                        if (!spIrsCrv.isGapBridge())
                        {
                            var objId = spIrsCrv.objectId();
                            if (!objId.isNull())
                            {
                                bool bFound = false;
                                for (var i1 = 0; i1 < usedObjectsId.Count(); i1++)
                                {
                                    if (objId == usedObjectsId[i1])
                                    {
                                        bFound = true;
                                        break;
                                    }
                                }
                                if (!bFound)
                                {
                                    usedObjectsId.append(objId);
                                }
                            }
                        }
                        bSimpleCurveExist = true;
                    }
                    pCurve = null;
                }
            }
            return bSimpleCurveExist;
        }

        /// <summary>
        /// The curve must report containing the point, and a ray from the point must hit it an odd
        /// number of times, e.g. 1 or 3 hits count as inside and 2 as outside.
        /// </summary>
        private static bool isPointInsideCurve(Curve2d pCurve, Point2d pt)
        {
            if (pCurve.ContainPoint(pt.XY))
            {
                var raInts = Intersect2d.RayWithCurve(new Ray2d(pt.XY, null), pCurve);
                if (raInts != null)
                {
                    var cnt = 0;

                    foreach (var a in raInts)
                    {
                        if (a != null)
                            ++cnt;
                    }

                    return (cnt & 1) == 1;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates a region on the outer loop, sorts the inner loops by size and adds each closed
        /// one; open or refused loops are dropped. The list owner's list removal is paused
        /// meanwhile, and the list is emptied at the end.
        /// </summary>
        private RegionRegion createRegionsFromLoops(RegionPath pOuterLoop, ref RegionPathList innerLoops, bool bOuterLoopOnly)
        {
            RegionRegion pRegion = null;
            try
            {
                pRegion = new RegionRegion(pOuterLoop, null);
            }
            catch
            {
                if (pRegion != null)
                {
                    pRegion = null;
                }
                return (null);
            }
            innerLoops.sortBasedOnSize();

            if (innerLoops.owner() != null)
            {
                innerLoops.owner().setRemovePathFromLists(false);
            }

            for (var cur = innerLoops.First; cur != null; cur = cur.Next)
            {
                RegionPath pPath = cur.Value;
                if (pPath.isClosed() == false)
                {
                    pPath = null;
                    continue;
                }
                if (!pRegion.addLoop(pPath, bOuterLoopOnly))
                {
                    pPath = null;
                    continue;
                }
            }
            innerLoops.clear();

            if (innerLoops.owner() != null)
            {
                innerLoops.owner().setRemovePathFromLists(true);
            }
            return (pRegion);
        }

        /// <summary>
        /// Marks the outer path kOuter. When verification is on, it drops enclosed candidates the
        /// outer path does not enclose, releasing them from their start vertex. It then builds the
        /// region with the rest. A null outer path or any exception gives null.
        /// </summary>
        private RegionRegion createRegions(RegionPath pOuterPath, ref RegionPathList enclosedPaths,
            bool bVerifyEnclosedPath = true, bool bOuterLoopOnly = false)
        {
            RegionRegion pRegion = null;
            try
            {
                if (pOuterPath == null)
                {
                    return (pRegion);
                }
                pOuterPath.setPathClass(RegionPath.PathClass.kOuter);

                RegionPathList pCurLoopArray = new RegionPathList();
                RegionPath pCurLoop = null;
                var cur = enclosedPaths.First;
                while (cur != null)
                {

                    pCurLoop = cur.Value;
                    if (pCurLoop != null)
                    {
                        if (bVerifyEnclosedPath)
                        {
                            if (!pOuterPath.isEnclosing(pCurLoop))
                            {
                                if (pCurLoop.startVertex() != null)
                                {
                                    pCurLoop.startVertex().releasePath(pCurLoop);
                                }
                                cur = enclosedPaths.erase(cur);
                                pCurLoop = null;
                                continue;
                            }
                        }
                        cur = cur.Next;
                    }
                }

                if (enclosedPaths.Count() > 1)
                {
                    enclosedPaths.sortBasedOnSize();
                }

                pRegion = createRegionsFromLoops(pOuterPath, ref enclosedPaths, bOuterLoopOnly);
            }
            catch
            {
                if (pRegion == null)
                {
                    pRegion = null;
                }
            }

            return (pRegion);
        }

        /// <summary>
        /// Links the path after the loop unless it already follows it, and marks the path.
        /// </summary>
        private static void RegionAppendPathToLoop(RegionPath pLoop, RegionPath pPath)
        {
            RegionPath pTemp;
            pTemp = pPath.previous();
            if ((pTemp) != pLoop)
            {
                pPath.linkTo(pLoop);
            }
            pPath.markIt(true);
            if ((pPath.next()) != null && pPath.next().isMarked() && pTemp != null)
            {
                pLoop = pTemp;
            }
        }

        /// <summary>
        /// Picks the outer loop from the list by extents, removes it and builds a region with the
        /// remaining loops.
        /// </summary>
        private RegionRegion createRegionsFromClosedLoops(ref RegionPathList closeLoops,
            RegionExtents regionExtents, bool bOuterLoopOnly, CommonTol tol)
        {
            RegionRegion pRegion = null;

            if (closeLoops.Count() != 0)
            {
                RegionPath pOuterLoop = closeLoops.findPath(regionExtents, tol);
                closeLoops.remove(pOuterLoop);
                pRegion = createRegions(pOuterLoop, ref closeLoops, bOuterLoopOnly);
            }
            return (pRegion);
        }

        /// <summary>
        /// Forces a nearly closed curve shut. A polyline's last point moves onto its start, and
        /// arcs become full 0 to 2π arcs. Splines close themselves, and a composite's last piece is
        /// adjusted to end at the start point. Returns whether the curve is now closed; an already
        /// closed curve returns false.
        /// </summary>
        private static bool makeCurveClose(RegionCurve pCurve)
        {
            if (pCurve.isClosed())
            {
                return false;
            }

            RegionPoint2D ptStart = new RegionPoint2D();
            pCurve.hasStartPoint(ref ptStart);

            RegionInterval interval = new RegionInterval();
            pCurve.getInterval(ref interval, false);

            switch (pCurve.type())
            {
                case RegionEntity.Type.kPolyline:
                    var pPoly = (RegionPolyline)pCurve;
                    pPoly.setControlPointAt(pPoly.numControlPoints() - 1, ptStart);
                    break;
                case RegionEntity.Type.kCircArc:
                    var pCircle = (RegionCircArc)pCurve;
                    pCircle.setAngles(0.0, 2.0 * Math.PI);
                    break;
                case RegionEntity.Type.kEllipArc:
                    var pEllipArc = (RegionEllipArc)pCurve;
                    pEllipArc.setAngles(0.0, 2.0 * Math.PI);
                    break;
                case RegionEntity.Type.kNurbCurve:
                    var pSpline = (RegionNurbCurve)pCurve;
                    pSpline.makeClosed();
                    break;
                case RegionEntity.Type.kCompositeCurve:
                    var pComposite = (RegionCompositeCurve)pCurve;
                    CommonArray<object> curves = new CommonArray<object>();
                    pComposite.getCurveList(ref curves);

                    RegionCurve pLastSeg = (RegionCurve)curves.Last();
                    bool bModified = false;
                    switch (pLastSeg.type())
                    {
                        case RegionEntity.Type.kLineSeg:
                            var line = (RegionLineSeg)pLastSeg;
                            line.set(line.startPoint(), ptStart);
                            bModified = true;
                            break;

                        case RegionEntity.Type.kCircArc:
                            var aCircle = (RegionCircArc)pLastSeg;
                            double p = aCircle.paramOf(ptStart, null);
                            // The arc is only reset when the start point actually lies on it.
                            if (aCircle.evalPoint(p).isEqualTo(ptStart, null))
                                aCircle.setAngles(aCircle.startAng(), p);
                            bModified = true;
                            break;

                        case RegionEntity.Type.kEllipArc:
                            var pLastEllipArc = (RegionEllipArc)pLastSeg;
                            double pn = pLastEllipArc.paramOf(ptStart, null);
                            if (pLastEllipArc.evalPoint(pn).isEqualTo(ptStart, null))
                                pLastEllipArc.setAngles(pLastEllipArc.startAng(), pn);
                            bModified = true;
                            break;

                        case RegionEntity.Type.kPolyline:
                            var pPoly2 = (RegionPolyline)pLastSeg;
                            pPoly2.setControlPointAt(pPoly2.numControlPoints() - 1, ptStart);
                            bModified = true;
                            break;
                        case RegionEntity.Type.kNurbCurve:
                            var pSpline2 = (RegionNurbCurve)pLastSeg;
                            pSpline2.makeClosed();
                            bModified = true;
                            break;

                        default:
                            break;
                    }
                    if (bModified)
                    {
                        RegionInterval lastInterval = new RegionInterval();
                        pLastSeg.getInterval(ref lastInterval, false);
                        interval.setUpper(pComposite.localToGlobalParam(lastInterval.upperBound(), curves.Count() - 1));
                        pLastSeg.setInterval(interval);
                    }
                    break;
            }
            return pCurve.isClosed();
        }

        /// <summary>
        /// Tries to chain all curves end to start into one loop from the first curve, reversing a
        /// curve when its end is the one that matches. Any closed curve returns null at once. A
        /// kOuter path comes back only if every curve was used and the last end meets the first
        /// start; otherwise the taken curves are appended back.
        /// </summary>
        private static RegionPath findSingleClosedPath(ref IRegionBuilder.CurvePtrList curves, CommonTol tol)
        {

            RegionPath pClosedPath = null;
            var cur = curves.First;
            while (cur != null)
            {
                if (cur.Value.geometry().isClosed())
                {
                    return (pClosedPath);
                }

                cur = cur.Next;
            }
            try
            {
                CommonArray<IRegionBuilder.Curve> keepCurves = new CommonArray<IRegionBuilder.Curve>();
                CommonArray<IRegionBuilder.Curve.Dir> keepDirs = new CommonArray<IRegionBuilder.Curve.Dir>();
                var pFastestCurve = curves.First();
                keepCurves.append(pFastestCurve);

                curves.RemoveFirst();

                RegionPoint2D ptOnCurrentCurveStart = new RegionPoint2D();
                RegionPoint2D ptOnCurrentCurveEnd = new RegionPoint2D();
                RegionPoint2D ptFirstStart = new RegionPoint2D();
                RegionPoint2D ptLastEnd = new RegionPoint2D();

                pFastestCurve.geometry().hasStartPoint(ref ptFirstStart);
                pFastestCurve.geometry().hasEndPoint(ref ptLastEnd);

                keepDirs.append(IRegionBuilder.Curve.Dir.kForward);

                IRegionBuilder.Curve pCurrentCurve = null;
                while (curves.Count() != 0)
                {
                    for (var cur1 = curves.First; cur1 != null; cur1 = cur1.Next)
                    {
                        pCurrentCurve = cur1.Value;

                        pCurrentCurve.geometry().hasStartPoint(ref ptOnCurrentCurveStart);
                        pCurrentCurve.geometry().hasEndPoint(ref ptOnCurrentCurveEnd);
                        // A cheap per-axis check comes first, e.g. with equalPoint 1e-4, ends 5e-5
                        // apart in x and y pass it and go on to isEqualTo.
                        if (tol.equalPoint() > Math.Abs(ptLastEnd.x - ptOnCurrentCurveStart.x)
                            && tol.equalPoint() > Math.Abs(ptLastEnd.y - ptOnCurrentCurveStart.y)
                            && ptLastEnd.isEqualTo(ptOnCurrentCurveStart, tol))
                        {
                            curves.Remove(pCurrentCurve);
                            keepDirs.append(IRegionBuilder.Curve.Dir.kForward);
                            keepCurves.append(pCurrentCurve);
                            pFastestCurve = pCurrentCurve;
                            ptLastEnd = ptOnCurrentCurveEnd;
                            break;
                        }
                        else if (tol.equalPoint() > Math.Abs(ptLastEnd.x - ptOnCurrentCurveEnd.x)
                            && tol.equalPoint() > Math.Abs(ptLastEnd.y - ptOnCurrentCurveEnd.y)
                            && ptLastEnd.isEqualTo(ptOnCurrentCurveEnd, tol))
                        {
                            curves.Remove(pCurrentCurve);
                            keepDirs.append(IRegionBuilder.Curve.Dir.kReversed);
                            keepCurves.append(pCurrentCurve);
                            pFastestCurve = pCurrentCurve;
                            ptLastEnd = ptOnCurrentCurveStart;
                            break;
                        }
                    }
                    // No curve extended the chain in this pass, so chaining stops.
                    if (pFastestCurve != pCurrentCurve)
                    {
                        break;
                    }

                }

                if (curves.Count() == 0 && ptFirstStart.isEqualTo(ptLastEnd, tol))
                {
                    var pos = new RegionSegList();

                    try
                    {
                        for (var i = 0; i < keepCurves.Count(); i++)
                        {
                            pos.AddLast(new RegionSegment(keepCurves[i], tol, keepDirs[i]));
                        }
                    }
                    catch
                    {
                        if (pos.Count() != 0)
                        {
                            for (var cur1 = pos.First; cur1 != null; cur1 = cur1.Next)
                            {
                                cur1.Value = null;
                            }
                            pos.Clear();
                        }

                    }

                    if (pos.Count() != 0)
                    {
                        pClosedPath = new RegionPath(pos, true, RegionPath.PathClass.kOuter);
                    }
                }
                else
                {
                    for (var i = 0; i < keepCurves.Count(); i++)
                    {
                        curves.AddLast(keepCurves[i]);
                    }
                    keepCurves.clear();

                }
            }
            catch
            {
                if (pClosedPath != null)
                {
                    pClosedPath = null;
                }
            }

            return (pClosedPath);
        }

        /// <summary>
        /// Inserts a curve into a list ordered by descending box width, with height breaking ties,
        /// and updates the list's extents. For example, widths 10 and 5 take a 7 between them.
        /// Returns false when the curve is already listed, or a curve of the same box size fully
        /// overlaps it within a 1e-3/1e-5 tolerance.
        /// </summary>
        private static bool addNonFullOverlapCurveToList( ref IRegionBuilder.Curve spCurve, ref IRegionBuilder.CurvePtrList curveList)
        {
            RegionExtents curveExtent = spCurve.geometry().getOrthoExtents();
            double x_Length = curveExtent.xInterval().length();
            double y_Length = curveExtent.yInterval().length();

            CommonTol aFuzzyTol = new CommonTol(0.001, 1e-05, 1e-05);
            var curs = curveList.First;
            while (curs != null)
            {
                var pCurve = curs.Value;

                if (spCurve == pCurve)
                {
                    return false;
                }

                RegionExtents pExtents = pCurve.geometry().getOrthoExtents();
                double thisX_Length = pExtents.xInterval().length();
                double thisY_Length = pExtents.yInterval().length();

                if (thisX_Length < x_Length
                    || CommonTol.EqualDouble(thisX_Length, x_Length, 1e-10) && thisY_Length < y_Length)
                {
                    curveList.insert(curs, spCurve);

                    var _box = spCurve.extents();
                    curveList.extents().ExpandByPoint(_box.Max);
                    curveList.extents().ExpandByPoint(_box.Min);
                    return true;
                }
                else if (CommonTol.EqualDouble(thisX_Length, x_Length, 1e-6) && CommonTol.EqualDouble(thisY_Length, y_Length, 1e-6))
                {
                    if (!curveExtent.isDisjoint(pExtents) && pCurve.geometry().isFullOverlapWith(spCurve.geometry(), aFuzzyTol))
                    {
                        return false;
                    }
                }
                curs = curs.Next;
            }
            curveList.AddLast(spCurve);
            RegionUtil.ExpandBox( ref curveList.extents(), spCurve.extents());
            return true;
        }

        /// <summary>
        /// Returns true when another curve in the list, at least as large, fully covers the curve
        /// within the fuzzy tolerance. An empty list, or a list box disjoint from the curve, gives
        /// false.
        /// </summary>
        private static bool isFullyOverlappedByOthers( ref IRegionBuilder.Curve spCurve, IRegionBuilder.CurvePtrList pCurveList)
        {
            spCurve.geometry().identity();

            if (pCurveList.Count() == 0)
            {
                return false;
            }

            RegionExtents curveExtent = spCurve.geometry().getOrthoExtents();
            double x_Length = curveExtent.xInterval().length();
            double y_Length = curveExtent.yInterval().length();

            CommonTol aFuzzyTol = new CommonTol(0.001, 1e-05, 1e-05);

            if (!RegionUtil.BoxisDisjoint(pCurveList.extents() , spCurve.extents(), 1e-6))
            {
                //The shorter length and width are in front, and the longer ones will never fully overlap.
                var curs = pCurveList.First;
                while (curs != null)
                {
                    var pCurve = curs.Value;
                    if (spCurve != pCurve)
                    {

                        RegionExtents pExtents = pCurve.geometry().getOrthoExtents();
                        double thisX_Length = pExtents.xInterval().length();
                        double thisY_Length = pExtents.yInterval().length();

                        if (thisX_Length < x_Length
                            || CommonTol.EqualDouble(thisX_Length, x_Length, 1e-10) && thisY_Length < y_Length)
                        {
                            break;
                        }
                        else
                        {
                            pCurve.geometry().identity();
                            if (spCurve.geometry().isFullyOverlappedBy(pCurve.geometry(), aFuzzyTol))
                            {
                                return true;
                            }
                        }
                    }

                    curs = curs.Next;
                }
            }
            return false;
        }

        /// <summary>
        /// True when any of the lists covers the curve.
        /// </summary>
        private static bool isFullyOverlappedByOthers(ref IRegionBuilder.Curve spCurve, ref CommonArray<IRegionBuilder.CurvePtrList> curveListArray)
        {
            IRegionBuilder.CurvePtrList pCurveList = null;

            for (int i = 0; i < curveListArray.Count(); i++)
            {
                pCurveList = curveListArray[i];
                if (isFullyOverlappedByOthers( ref spCurve, pCurveList))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Filters input curves. Null geometry, point-like curves and curves outside a valid range
        /// are skipped, and the rest are sorted per kind into lists without duplicates. Each list
        /// is then drained from its smallest curve, which survives unless a curve still waiting in
        /// the listed lists covers it. Survivors go to candidateCurves, their extents added to
        /// outputRange.
        /// </summary>
        private static bool refineCurveList(IRegionBuilder.CurvePtrList curveList, RegionExtents inputRange, ref IRegionBuilder.CurvePtrList candidateCurves, ref RegionExtents outputRange)
        {
            candidateCurves.Clear();

            IRegionBuilder.CurvePtrList arcPtrList = new IRegionBuilder.CurvePtrList();
            IRegionBuilder.CurvePtrList cirPtrList = new IRegionBuilder.CurvePtrList();
            IRegionBuilder.CurvePtrList polyPtrList = new IRegionBuilder.CurvePtrList();
            IRegionBuilder.CurvePtrList ellipPtrList = new IRegionBuilder.CurvePtrList();
            IRegionBuilder.CurvePtrList linePtrList = new IRegionBuilder.CurvePtrList();
            IRegionBuilder.CurvePtrList compPtrList = new IRegionBuilder.CurvePtrList();
            IRegionBuilder.CurvePtrList sameIrsPolyPtrList = new IRegionBuilder.CurvePtrList();

            for (var cur = curveList.First; cur != null; cur = cur.Next)
            {
                var currentCurve = cur.Value;
                RegionCurve pCurve = currentCurve.geometry();
                if (pCurve == null)
                {
                    continue;
                }

                RegionEntity.Type aType = RegionEntity.Type.kEntity;
                if (pCurve.isDegenerate( ref aType, null))
                {
                    if (aType == RegionEntity.Type.kPointEnt)
                    {
                        continue;
                    }
                }

                RegionExtents curveExtents = pCurve.getOrthoExtents();
                if (inputRange != null)
                {
                    if (inputRange.isValid(0.0) && inputRange.isDisjoint(curveExtents, 0.0))
                    {
                        continue;
                    }
                }

                // Lines and rays share one list and each other kind keeps its own; curves of kinds
                // not listed are skipped.
                switch (pCurve.type())
                {
                    case RegionEntity.Type.kLine:
                    case RegionEntity.Type.kLineSeg:
                    case RegionEntity.Type.kRay:
                        if ( !addNonFullOverlapCurveToList( ref currentCurve, ref linePtrList))
                        {
                            arcPtrList.AddLast(currentCurve);
                        }
                        continue;
                    case RegionEntity.Type.kCircArc:
                        if ( !addNonFullOverlapCurveToList( ref currentCurve, ref cirPtrList))
                        {
                            arcPtrList.AddLast(currentCurve);
                        }
                        continue;
                    case RegionEntity.Type.kEllipArc:
                        if ( !addNonFullOverlapCurveToList( ref currentCurve, ref ellipPtrList))
                        {
                            arcPtrList.AddLast(currentCurve);
                        }
                        continue;
                    case RegionEntity.Type.kCompositeCurve:
                        if ( !addNonFullOverlapCurveToList( ref currentCurve, ref compPtrList))
                        {
                            arcPtrList.AddLast(currentCurve);
                        }
                        continue;
                    case RegionEntity.Type.kPolyline:
                        if ( !addNonFullOverlapCurveToList( ref currentCurve, ref polyPtrList))
                        {
                            arcPtrList.AddLast(currentCurve);
                        }
                        continue;
                    case RegionEntity.Type.kNurbCurve:
                        if (! addNonFullOverlapCurveToList( ref currentCurve, ref sameIrsPolyPtrList))
                        {
                            arcPtrList.AddLast(currentCurve);
                        }
                        break;
                    default:
                        continue;
                }
            }

            CommonArray<IRegionBuilder.CurvePtrList> ptrListArray = new CommonArray<IRegionBuilder.CurvePtrList>();

            if (compPtrList.Count() != 0)
            {
                ptrListArray.resize(1, null);
                ptrListArray[0] = compPtrList;
                while (compPtrList.Count() != 0)
                {
                    var spFirstCurve = compPtrList.Last();
                    compPtrList.RemoveLast();

                    if (!isFullyOverlappedByOthers( ref spFirstCurve, ref ptrListArray))
                    {
                        candidateCurves.AddLast(spFirstCurve);

                        outputRange.unitedWith((RegionExtents)spFirstCurve.extents());
                    }
                }
            }

            if (polyPtrList.Count() != 0)
            {
                ptrListArray.resize(2, null);
                ptrListArray[0] = polyPtrList;
                ptrListArray[1] = compPtrList;

                while (polyPtrList.Count() != 0)
                {
                    var spFirstCurve = polyPtrList.Last();
                    polyPtrList.RemoveLast();

                    if (!isFullyOverlappedByOthers( ref spFirstCurve, ref ptrListArray))
                    {
                        candidateCurves.AddLast(spFirstCurve);

                        outputRange.unitedWith((RegionExtents)spFirstCurve.extents());
                    }
                }

            }

            if (linePtrList.Count() != 0)
            {
                ptrListArray.resize(3, null);
                ptrListArray[0] = linePtrList;
                ptrListArray[1] = polyPtrList;
                ptrListArray[2] = compPtrList;

                while (linePtrList.Count() != 0)
                {
                    var spFirstCurve = linePtrList.Last();
                    linePtrList.RemoveLast();

                    if (!isFullyOverlappedByOthers( ref spFirstCurve, ref ptrListArray))
                    {
                        candidateCurves.AddLast(spFirstCurve);

                        outputRange.unitedWith((RegionExtents)spFirstCurve.extents());
                    }
                }

            }

            if (cirPtrList.Count() != 0)
            {
                ptrListArray.resize(2, null);
                ptrListArray[0] = cirPtrList;
                ptrListArray[1] = compPtrList;

                while (cirPtrList.Count() != 0)
                {
                    var spFirstCurve = cirPtrList.Last();
                    cirPtrList.RemoveLast();

                    if (!isFullyOverlappedByOthers( ref spFirstCurve, ref ptrListArray))
                    {
                        candidateCurves.AddLast(spFirstCurve);

                        outputRange.unitedWith((RegionExtents)spFirstCurve.extents());
                    }
                }

            }

            if (ellipPtrList.Count() != 0)
            {
                ptrListArray.resize(2, null);
                ptrListArray[0] = ellipPtrList;
                ptrListArray[1] = compPtrList;

                while (ellipPtrList.Count() != 0)
                {
                    var spFirstCurve = ellipPtrList.Last();
                    ellipPtrList.RemoveLast();

                    if (!isFullyOverlappedByOthers( ref spFirstCurve, ref ptrListArray))
                    {
                        candidateCurves.AddLast(spFirstCurve);

                        outputRange.unitedWith((RegionExtents)spFirstCurve.extents());
                    }
                }

            }

            if (sameIrsPolyPtrList.Count() != 0)
            {
                ptrListArray.resize(2, null);
                ptrListArray[0] = sameIrsPolyPtrList;
                ptrListArray[1] = compPtrList;

                while (sameIrsPolyPtrList.Count() != 0)
                {
                    var spFirstCurve = sameIrsPolyPtrList.Last();
                    sameIrsPolyPtrList.RemoveLast();

                    if (!isFullyOverlappedByOthers( ref spFirstCurve, ref ptrListArray))
                    {
                        candidateCurves.AddLast(spFirstCurve);

                        outputRange.unitedWith((RegionExtents)spFirstCurve.extents());
                    }
                }

            }

            return (candidateCurves.Count() > 0);
        }

        private static bool isAssocEntity(ObjectID objectId, Curve2d hatchPlane, CommonArray<Curve2d> edgeCurveArray, Box2 hatchExtents)
        {
            return false;
        }

        /// <summary>
        /// Flattens edges: polylines contribute their member curves themselves, and other edges
        /// contribute a clone.
        /// </summary>
        private void edgeArrayToSimpleCurveArray(CommonArray<Curve2d> curveArray, ref CommonArray<Curve2d> simpleCurveArray)
        {
            simpleCurveArray.clear();
            Curve2d pCurve = null;

            for (int i = 0, iCnt = curveArray.Count(); i < iCnt; i++)
            {
                pCurve = curveArray[i];
                if (pCurve.Type == Curve2dType.Polyline2d)
                {
                    var polyline = pCurve as Polyline2d;
                    foreach (var temp in polyline.Curve2ds )
                    {
                        simpleCurveArray.append(temp);
                    }
                }
                else
                {
                    simpleCurveArray.append(pCurve.Clone());
                }
            }
        }
    }
    
    internal partial class RegionBuilder
    {

        /// <summary>
        /// Deleted-object maps, emptied by the constructor.
        /// </summary>
        static SortedDictionary<object, int> s_DeletedPathList = new SortedDictionary<object, int>();
        static SortedDictionary<object, int> s_DeletedSegmentList = new SortedDictionary<object, int>();
        static SortedDictionary<object, int> s_DeletedVertexList = new SortedDictionary<object, int>();
        static SortedDictionary<object, int> s_DeletedCovertexList = new SortedDictionary<object, int>();

        /// <summary>
        /// The one registered builder; the constructor refuses to run while it is set.
        /// </summary>
        private static RegionBuilder s_pRegionBuilder = null;

        internal class RegionDatabase
        {
            public RegionDatabase() { }
        }

        internal class RegionEntityContainer
        {
            public RegionEntityContainer() { }
        }

        internal class IcString
        {
            public IcString() { }
        }

        /// <summary>
        /// Paths hit by a ray from a point in one direction, kept in hit order once sorted. Only
        /// paths whose boxes pass isCandidate are accepted.
        /// </summary>
        internal class NearestPaths : LinkedList<RegionPath>, RegionObject
        {
            public enum Orientation
            {
                kPosXDir,
                kNegXDir,
                kPosYDir,
                kNegYDir,
                kArbDir
            };

            public NearestPaths(RegionPoint2D point, Orientation orient = Orientation.kPosXDir, CommonTol tol = null)
            {
                if(tol == null) { tol = CommonTol.GlobalTol(); }
                m_Orientation = orient;
                m_Origin = point;
                m_bSorted = false;
                m_Tolerance = new CommonTol(tol);

                if (m_Orientation == Orientation.kPosXDir)
                {
                    m_Dir = RegionVector2D.kXAxis();
                }
                else if (m_Orientation == Orientation.kNegXDir)
                {
                    m_Dir = -RegionVector2D.kXAxis();
                }
                else if (m_Orientation == Orientation.kPosYDir)
                {
                    m_Dir = RegionVector2D.kYAxis();
                }
                else if (m_Orientation == Orientation.kNegYDir)
                {
                    m_Dir = -RegionVector2D.kYAxis();
                }
            }

            /// <summary>
            /// Arbitrary direction: isCandidate accepts every path.
            /// </summary>
            public NearestPaths(RegionPoint2D point, RegionVector2D dir, CommonTol tol = null)
            {
                if (tol == null) { tol = CommonTol.GlobalTol(); }
                m_Dir = dir;
                m_Origin = point;
                m_bSorted = false;
                m_Tolerance = new CommonTol(tol);
                m_Orientation = Orientation.kArbDir;
            }

            private int m_Identity;

            public int identity()
            {
                return (this.m_Identity);
            }

            public virtual RegionObject.ClassType type()
            {
                return RegionObject.ClassType.kNearestPaths;
            }

            private CommonTol m_Tolerance = CommonTol.GTol;
            private RegionExtents m_Extents = new RegionExtents();
            private Orientation m_Orientation = Orientation.kArbDir;
            private RegionPoint2D m_Origin = new RegionPoint2D();
            private RegionVector2D m_Dir = new RegionVector2D();
            private RegionPoint2D m_FirstHitPoint = new RegionPoint2D();
            private bool m_bSorted;
            /// <summary>
            /// Ray parameter of a path's first hit plus an insertion index; equality and the order
            /// operators compare the parameter alone.
            /// </summary>
            internal class ParamPathPair
            {
                private double m_Param;
                private RegionPath m_pPath;
                private int m_index = -1;

                public ParamPathPair(double param, RegionPath pPath, int index)
                {
                    m_pPath = pPath;
                    m_Param = param;
                    m_index = index;
                }
                public ParamPathPair(ParamPathPair pair)
                {
                    SelfCopyOperator(pair);
                }

                public RegionPath path() { return m_pPath; }

                public double param() { return (m_Param); }
                public int index() { return (m_index); }

                public override bool Equals(object obj)
                {
                    if (obj is null)
                    {
                        return false;
                    }

                    if (object.ReferenceEquals(this, obj))
                    {
                        return true;
                    }

                    if (obj.GetType() != this.GetType())
                    {
                        return false;
                    }

                    return this == (ParamPathPair)obj;
                }

                public override int GetHashCode()
                {
                    return (HashCode.Combine(m_Param, m_index, m_pPath));
                }

                public static bool operator <(ParamPathPair self, ParamPathPair pair) { return self.m_Param < pair.m_Param; }
                public static bool operator >(ParamPathPair self, ParamPathPair pair) { return self.m_Param > pair.m_Param; }
                public static bool operator ==(ParamPathPair self, ParamPathPair pair) {

                    if (self is null)
                    {
                        return (pair is null);
                    }
                    if (pair is null)
                        return (self is null);
              
                        return (self.m_Param == pair.m_Param);  
                }
                public static bool operator !=(ParamPathPair self, ParamPathPair pair) { return !(self == pair); }
 
                public void SelfCopyOperator(ParamPathPair pair)
                {
                    if (this != pair)
                    {
                        m_Param = pair.m_Param;
                        m_pPath = pair.m_pPath;
                    }
                }
            }

            /// <summary>
            /// Sorted set that keeps pairs with equal parameters apart by their insertion index, so
            /// paths hit at the same distance are all kept, e.g. two hits at 2.0 with indexes 0 and
            /// 1 both stay, in that order.
            /// </summary>
            internal class MultiSet : SortedSet<ParamPathPair>
            {
                internal class MultsetComparer : IComparer<ParamPathPair>
                {
                    public int Compare(ParamPathPair value1, ParamPathPair value2)
                    {
                        if (value1 == null || value2 == null)
                        {
                            throw new NullReferenceException();
                        }

                        int ret;

                        if (value1 == value2)
                        {
                            if (value1.index() == value2.index())
                            {
                                ret = 0;
                            }
                            else
                            {
                                if (value1.index() > value2.index())
                                {
                                    ret = 1;
                                }
                                else
                                {
                                    if (value1.index() < value2.index())
                                    {
                                        ret = -1;
                                    }
                                    else
                                    {
                                        ret = 0;
                                    }
                                }
                            }
                        }
                        else if (value1 > value2)
                        {
                            ret = 1;
                        }
                        else if (value1 < value2)
                        {
                            ret = -1;
                        }
                        else
                        {
                            ret = 0;
                        }

                        return ret;
                    }
                }

                public MultiSet() : base(new MultsetComparer())
                {

                }
            }

            /// <summary>
            /// Casts the ray and records, for each path, the smallest ray parameter at which it
            /// hits a candidate segment. The list is rebuilt in ascending hit order, and paths the
            /// ray misses are dropped. The first hit point is remembered. When no path is hit, the
            /// list stays as it was. It is not sorted again until the list changes.
            /// </summary>
            public void sort()
            {
                if (m_bSorted || this.Count() == 0)
                {
                    return;
                }

                RegionRay ray = new RegionRay( m_Origin,  m_Dir );
                MultiSet sortedPaths = new MultiSet();
                var cur = this.First;
                while (cur != null)
                {
                    RegionPath pCurrentPath = cur.Value;
                    pCurrentPath.setRayShotDir(m_Dir);

                    double param = 0.0;
                    if (hitTest(pCurrentPath, ray, ref param))
                    {
                        sortedPaths.Add( new ParamPathPair(param, pCurrentPath, sortedPaths.Count()));
                    }
                    cur = cur.Next;
                }

                if (sortedPaths.Count() != 0)
                {
                    this.Clear();

                    for (int i = 0; i < sortedPaths.Count(); i++)
                    {
                        ParamPathPair currentPair = sortedPaths.ElementAt( i );
                        if (i == 0)
                        {
                            m_FirstHitPoint = ray.evalPoint(currentPair.param());
                        }
                        if (currentPair.path() != null)
                        {
                            AddLast(currentPair.path());
                        }
                    }

                    sortedPaths.Clear();
                }

                m_bSorted = true;
            }



            /// <summary>
            /// Adds the path only when its box passes isCandidate, then grows the extents and marks
            /// the list unsorted.
            /// </summary>
            public bool insert(RegionPath pPath)
            {
                if (pPath == null)
                {
                    throw new NullReferenceException();
                }
                RegionExtents pathExtents = pPath.extents();

                if (isCandidate(pathExtents))
                {
                    AddLast(pPath);
                    m_Extents.unitedWith(pathExtents);
                    m_bSorted = false;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// A path with a partner is swapped in place for that partner instead of being removed;
            /// it throws when such a path is not in the list.
            /// </summary>
            public void remove(RegionPath pPath)
            {
                if (pPath == null)
                {
                    throw new NullReferenceException();
                }

                if (this.Count() != 0 && isCandidate(pPath.extents()))
                {
                    if (pPath.partner() != null)
                    {
                        var cur = this.Find(pPath);
                        if (cur != null)
                        {
                            cur.Value = pPath.partner();
                            return;
                        }
                        throw new InvalidOperationException();
                    }
                    Remove(pPath);
                }
            }

            /// <summary>
            /// Drops paths whose box is not inside area.
            /// </summary>
            public void removePathOutside(RegionExtents area)
            {
                if (this.Count() != 0)
                {
                    var cur = First;
                    while (cur != null)
                    {
                        RegionPath pCurrentPath = cur.Value;
                        if (pCurrentPath == null)
                        {
                            throw new NullReferenceException();
                        }
                        if (area.contains(pCurrentPath.extents()) == false)
                        {
                            var cur2 = cur.Next;
                            Remove(cur);
                            cur = cur2;
                        }
                        else
                        {
                            cur = cur.Next;
                        }
                    }
                }
            }

            /// <summary>
            /// Intersects the ray with every candidate segment and returns the smallest ray
            /// parameter among hits inside the segment's bounds.
            /// </summary>
            private bool hitTest(RegionPath pPath, RegionRay ray, ref double firstHitPoint)
            {
                if (pPath == null)
                {
                    return false;
                }
                SortedSet<double> allParams = new SortedSet<double>();
                var cur = pPath.First;
                while (cur != null)
                {
                    RegionSegment pCurrentSegment = cur.Value;
                    if (isCandidate(pCurrentSegment.extents()))
                    {
                        RegionCurve pCurve = pCurrentSegment.geometry();
                        if (pCurve != null)
                        {
                            try
                            {
                                RegionInterval tempIntrvl = null;
                                RegionInterval tmpIntervl = new RegionInterval(pCurrentSegment.start(), pCurrentSegment.end(), 1e-9);
                                RegionCurveCurveInt cints = new RegionCurveCurveInt(ray, pCurve, tempIntrvl, tmpIntervl, m_Tolerance);

                                int numInts = cints.numIntPoints();
                                if (numInts != 0)
                                {
                                    double p1 = 0.0;
                                    double p2 = 0.0;
                                    for (int i = 0; i < numInts; i++)
                                    {
                                        cints.getIntParams(i, ref p1, ref p2);
                                        if (pCurrentSegment.isInBound(ref p2))
                                        {
                                            allParams.Add(p1);
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                throw new InvalidOperationException();
                            }
                        }
                        else if (pCurve == null)
                        {
                            throw new NullReferenceException();
                        }
                    }
                    cur = cur.Next;
                }

                if (allParams.Count() != 0)
                {
                    firstHitPoint = allParams.First();
                    return true;
                }

                return false;
            }

            /// <summary>
            /// For a +X ray, the box must span the origin's y within 1e-6 and reach to the right of
            /// it. For example, origin (0,5) accepts a box with y 4..6 and x -3..2, but not one
            /// with x -3..-1. The other axes follow the same pattern, and an arbitrary direction
            /// accepts everything.
            /// </summary>
            private bool isCandidate(RegionExtents extents)
            {
                if (m_Orientation == Orientation.kPosXDir)
                {
                    if (m_Origin.y > extents.minPoint().y - 1.0e-6 && m_Origin.y < extents.maxPoint().y + 1.0e-6
                        && m_Origin.x < extents.maxPoint().x - 1.0e-6)
                    {
                        return true;
                    }
                }
                else if (m_Orientation == Orientation.kNegXDir)
                {
                    if (m_Origin.y > extents.minPoint().y - 1.0e-6 && m_Origin.y < extents.maxPoint().y + 1.0e-6
                        && m_Origin.x > extents.minPoint().x + 1.0e-6)
                    {
                        return true;
                    }
                }
                else if (m_Orientation == Orientation.kPosYDir)
                {
                    if (m_Origin.x > extents.minPoint().x - 1.0e-6 && m_Origin.x < extents.maxPoint().x + 1.0e-6
                        && m_Origin.y < extents.maxPoint().y - 1.0e-6)
                    {
                        return true;
                    }
                }
                else if (m_Orientation == Orientation.kNegYDir)
                {
                    if (m_Origin.x > extents.minPoint().x - 1.0e-6 && m_Origin.x < extents.maxPoint().x + 1.0e-6
                        && m_Origin.y > extents.minPoint().y + 1.0e-6)
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Returns the nearest path, sorting first if needed. A path with a partner is replaced
            /// in place by that partner; otherwise it is removed.
            /// </summary>
            public RegionPath popFront()
            {
                RegionPath pFront = null;

                if (this.Count() != 0)
                {
                    if ( m_bSorted == false)
                    {
                        sort();
                    }
                    pFront = this.First();

                    if (pFront != null)
                    {
                        if (pFront.partner() != null)
                        {
                            var first = First;
                            if (first != null)
                            {
                                first.Value = pFront.partner();
                            }
                            else
                            {
                                throw new IndexOutOfRangeException();
                            }
                        }
                        else
                        {
                            RemoveFirst();
                        }
                    }
                }

                return (pFront);
            }

            public RegionPoint2D origin() { return (m_Origin); }

            public RegionVector2D dir() { return (m_Dir); }


            public RegionPoint2D firstHitPoint() { return (m_FirstHitPoint); }

            public RegionExtents extents() { return new RegionExtents(m_Extents); }

            private NearestPaths(NearestPaths source)
            {
                SelfCopyOperator(source);
            }


            private void SelfCopyOperator(NearestPaths source)
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Spreads paths over four axis rays from a point (+X, -X, +Y, -Y); paths that no ray
        /// accepts are stored so an arbitrary-direction set can be built from them.
        /// </summary>
        internal class NearestSet
        {
            private CommonArray<NearestPaths> m_NearestPaths = new CommonArray<NearestPaths>();
            private RegionPoint2D m_Origin = new RegionPoint2D();
            private CommonTol m_Tolerance = CommonTol.GlobalTol();
            private SortedSet<RegionPath> m_Paths = new SortedSet<RegionPath>();
            private RegionExtents m_PathsExtents = new RegionExtents();

            public NearestSet(RegionPoint2D point, CommonTol tol)
            {
                m_Origin = point;
                m_Tolerance = new CommonTol(tol);
                m_NearestPaths.resize(4, null);
                m_NearestPaths[0] = new NearestPaths(point, NearestPaths.Orientation.kPosXDir, tol);
                m_NearestPaths[1] = new NearestPaths(point, NearestPaths.Orientation.kNegXDir, tol);
                m_NearestPaths[2] = new NearestPaths(point, NearestPaths.Orientation.kPosYDir, tol);
                m_NearestPaths[3] = new NearestPaths(point, NearestPaths.Orientation.kNegYDir, tol);
            }

            public NearestSet(RegionPathList paths, CommonTol tol)
            {
                m_Tolerance = new CommonTol(tol);

                if (paths.Count() != 0)
                {
                    var stPaths = paths.extents();
                    m_Origin = stPaths.center();
                    m_NearestPaths[0] = new NearestPaths(m_Origin, NearestPaths.Orientation.kPosXDir, tol);
                    m_NearestPaths[1] = new NearestPaths(m_Origin, NearestPaths.Orientation.kNegXDir, tol);
                    m_NearestPaths[2] = new NearestPaths(m_Origin, NearestPaths.Orientation.kPosYDir, tol);
                    m_NearestPaths[3] = new NearestPaths(m_Origin, NearestPaths.Orientation.kNegYDir, tol);

                    var cur = paths.First;
                    while (cur != null)
                    {
                        addPath(cur.Value);
                        cur = cur.Next;
                    }
                }
                else
                {
                    m_NearestPaths[0] = m_NearestPaths[1] = m_NearestPaths[2] = m_NearestPaths[3] = null;
                }
            }

            /// <summary>
            /// Offers the path to all four directions; a path accepted by none is stored and its
            /// extents are added.
            /// </summary>
            public bool addPath(RegionPath pPath)
            {
                bool bAdded = false;
                if (m_NearestPaths.Count() == 4)
                {
                    if (m_NearestPaths[0].insert(pPath))
                    {
                        bAdded = true;
                    }

                    if (m_NearestPaths[1].insert(pPath))
                    {
                        bAdded = true;
                    }

                    if (m_NearestPaths[2].insert(pPath))
                    {
                        bAdded = true;
                    }

                    if (m_NearestPaths[3].insert(pPath))
                    {
                        bAdded = true;
                    }
                }
                if (!bAdded)
                {
                    m_Paths.Add(pPath);
                    m_PathsExtents.unitedWith(pPath.extents());
                }
                return bAdded;
            }

            /// <summary>
            /// Non-empty directions first lose paths outside the outermost path's box, and the one
            /// with the fewest remaining paths is chosen. For example, counts 3, 1, 0 and 2 with
            /// nothing removed choose the second. If all are empty, it builds one set toward the
            /// centre of the stored paths, holding those that touch the outermost box when one is
            /// given.
            /// </summary>
            public NearestPaths extract(RegionPath pOutmost = null)
            {
                NearestPaths pNearestPaths = null;
                if (m_NearestPaths.Count() == 4)
                {
                    int minNumOfPaths = 1000000000;
                    int directionChoosen = -1;
                    for (int i = 0; i < 4; i++)
                    {
                        var pCurrentPaths = m_NearestPaths[i];
                        if (pCurrentPaths != null && pCurrentPaths.Count() != 0)
                        {
                            if (pOutmost != null)
                            {
                                pCurrentPaths.removePathOutside(pOutmost.extents());
                            }

                            var totalPaths = pCurrentPaths.Count();
                            if (totalPaths < minNumOfPaths)
                            {
                                directionChoosen = i;
                                minNumOfPaths = totalPaths;
                            }
                        }
                    }

                    if (directionChoosen != -1)
                    {
                        pNearestPaths = m_NearestPaths[directionChoosen];
                    }
                }

                if (pNearestPaths == null)
                {
                    clear();
                    RegionVector2D directionVctor = (m_PathsExtents.center() - m_Origin);
                    directionVctor.normalize();
                    pNearestPaths = new NearestPaths(m_Origin, directionVctor, m_Tolerance);
                    RegionPath pStoredPath = null;

                    for (var i = 0; i < m_Paths.Count(); i++)
                    {
                        pStoredPath = m_Paths.ElementAt(i);
                        if (pOutmost != null)
                        {
                            if (!pOutmost.extents().isDisjoint(pStoredPath.extents()))
                            {
                                pNearestPaths.AddLast(pStoredPath);
                            }
                        }
                    }

                    m_Paths.Clear();
                }

                return (pNearestPaths);
            }

            /// <summary>
            /// Empty means the first direction set is null.
            /// </summary>
            public bool isEmpty() { return m_NearestPaths[0] == null; }

            private void clear()
            {
                for (int i = 0; i < m_NearestPaths.Count(); i++)
                {
                    if (m_NearestPaths[i] != null)
                    {
                        m_NearestPaths[i].Clear();
                        m_NearestPaths[i] = null;
                    }
                }
                m_NearestPaths.clear();
            }
        }

    }
}
