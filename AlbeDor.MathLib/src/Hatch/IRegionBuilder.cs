/*
 * Declares the members a region builder must provide: computing regions from a list of candidate
 * curves, trimming a DbHatch with cutting curves, a gap tolerance getter and setter and access to
 * resulting outer regions. Curve wraps a Curve2d converted to a RegionCurve, caches its bounds
 * flags and extents box, answers even-odd containment tests for points and other curves, and
 * builds a reversed copy of its geometry on first request. CurvePtrList is a linked list of Curve
 * with its own extents box and positional insertion. The enums and the Path, Region and Segment
 * interfaces describe the values these members exchange.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    interface IRegionBuilder
    {
        public class Curve
        {
            public enum Dir
            {
                kForward = 0,
                kReversed = 1
            };

            /// <summary>
            /// Only stored and returned by setNormalized and isNormalized; nothing in this class
            /// reads it.
            /// </summary>
            protected bool m_bNormalized = false;
            protected RegionCurve m_pGeometry = null;
            /// <summary>
            /// Cache for the reversed geometry, created on the first reverse request and reused
            /// after that.
            /// </summary>
            protected RegionCurve m_pRevGeometry = null;
            protected bool m_bBoundedAbove = true;
            protected bool m_bBoundedBelow = true;
            /// <summary>
            /// Starts as Box2(null, null) and is replaced by the constructor or setExtents;
            /// encloses(Curve2d) tests against this box.
            /// </summary>
            protected Box2 m_Extents = new Box2(null, null);

            /// <summary>
            /// Leaves the geometry null: geometry returns null, isClosed returns false and
            /// encloses(Point2d) throws NullReferenceException.
            /// </summary>
            protected Curve() { }

            public Curve(Curve2d curve, bool bNormalized)
            {
                m_bNormalized = bNormalized;
                // A Curve2d that GeoToRegion cannot convert makes the constructor throw
                // InvalidCastException.
                m_pGeometry = GeoToRegion.curve(curve);
                if (m_pGeometry == null)
                {
                    throw new InvalidCastException();
                }
                // The bounds flags are read from the given curve's own interval.
                var ci = new RegionInterval();
                m_pGeometry.getInterval(ref ci);
                m_bBoundedAbove = ci.isBoundedAbove();
                m_bBoundedBelow = ci.isBoundedBelow();
                // The RegionCurve's extents are cast to Box2 and cached, so later containment
                // tests do not recompute them.
                m_Extents = (Box2)m_pGeometry.getOrthoExtents();
            }

            public virtual bool isBoundedAbove()
            {
                return m_bBoundedAbove;
            }

            public virtual bool isBoundedBelow()
            {
                return m_bBoundedBelow;
            }

            public virtual bool isBounded()
            {
                return !m_bBoundedAbove || !m_bBoundedBelow;
            }

            /// <summary>
            /// The base class never reports a gap bridge; the method is virtual so other curve
            /// kinds can override it.
            /// </summary>
            public virtual bool isGapBridge()
            {
                return false;
            }


            public bool encloses(Point2d point)
            {
                // An open curve cannot enclose anything, so false is returned before the null
                // check.
                if (m_pGeometry != null &&
                    !m_pGeometry.isClosed(null))
                {
                    return false;
                }

                if(m_pGeometry == null)
                {
                    throw new NullReferenceException();
                }

                RegionExtents ext = m_pGeometry.getOrthoExtents();

                RegionPoint2D rpoint = new RegionPoint2D(point);

                // The point must lie inside the curve's extents box; points outside are rejected
                // without any intersection test.
                if (ext.contains(rpoint))
                {
                    // Even-odd rule along +X: a point at the centre of a circle meets one
                    // crossing, odd, so it is enclosed; a point in a ring between two curves would
                    // be tested against each curve separately.
                    RegionRay ray = new RegionRay(rpoint, RegionVector2D.kXAxis());
                    RegionCurveCurveInt cci = new RegionCurveCurveInt(m_pGeometry, ray);

                    // Cast a ray from the point to the right and count the number of intersections
                    return ((cci.numIntPoints() & 1) != 0);
                }

                return false;
            }

            public bool encloses(Curve2d curve)
            {
                // Only this curve's own geometry must be closed; the candidate curve may be open.
                if (m_pGeometry != null &&
                    !m_pGeometry.isClosed(null))
                { 
                    return false; 
                }

                RegionCurve curveGeo = GeoToRegion.curve(curve);
                if (curveGeo == null)
                {
                    // The candidate must also convert to a RegionCurve, otherwise
                    // InvalidCastException is thrown.
                    throw new InvalidCastException();
                }

                RegionExtents ext = curveGeo.getOrthoExtents();

                // The candidate's box must fit inside this curve's cached box before any point
                // test is made.
                if (m_Extents.ContainsBox((Box2)ext))
                {
                    // only need to check closed contours with midpoint inside CCW ones
                    RegionInterval interval = new RegionInterval();
                    curveGeo.getInterval(ref interval);
                    // Uses the middle of the parameter range as a sample point: for interval [0,
                    // 10] it evaluates t = 5 and decides containment from that one point.
                    RegionPoint2D pt = curveGeo.evalPoint((interval.lowerBound() + interval.upperBound()) / 2.0);
                    curveGeo = null;

                    return encloses((Point2d)pt);
                }

                return false;
            }

            public bool isClosed()
            {
                return m_pGeometry != null && m_pGeometry.isClosed(null);
            }

            public void setNormalized(bool normalized)
            {
                m_bNormalized = normalized;
            }

            public bool isNormalized() { return m_bNormalized; }

            public virtual RegionCurve geometry(Dir dir = Dir.kForward)
            {
                if (m_pGeometry == null)
                {
                    return null;
                }

                // The forward geometry is returned as stored, not copied.
                if(dir == Dir.kForward)
                {
                    return m_pGeometry;
                }

                if (m_pGeometry != null &&
                    m_pRevGeometry == null)
                {
                    // The reversed form is built from a Copy so reverseParam does not change the
                    // forward geometry; a copy that is not a RegionCurve throws
                    // InvalidCastException.
                    m_pRevGeometry = (m_pGeometry.Copy()) as RegionCurve;
                    if (m_pRevGeometry == null)
                    {
                        throw new InvalidCastException();
                    }
                    m_pRevGeometry.reverseParam();
                }
                return m_pRevGeometry;

            }

            /// <summary>
            /// The base returns a new default ObjectID on every call; the method is virtual so
            /// other curve kinds can supply their own.
            /// </summary>
            public virtual ObjectID objectId()
            {
                return new ObjectID();
            }

            public void setExtents(Box2 ext)
            {
                m_Extents = ext;
            }

            public Box2 extents()
            {
                return m_Extents;

            }
        };

        public class CurvePtrList : LinkedList<Curve>
        {
            /// <summary>
            /// Starts as Box2(null, null) and is only changed through setExtents or the ref
            /// returned by extents.
            /// </summary>
            public Box2 m_Extents = new Box2(null, null);
            public CurvePtrList()
            {

            }

            public void push_back(Curve v)
            {
                AddLast(v);
            }

            public void push_front(Curve v)
            {
                AddFirst(v);
            }

            public void setExtents(Box2 extents)
            {
                m_Extents = extents;
            }

            /// <summary>
            /// Returns by ref, so callers can change the list's box in place without calling
            /// setExtents.
            /// </summary>
            public ref Box2 extents()
            {
                return ref m_Extents;
            }

            public void insert(int index, Curve value)
            {
                // An index equal to Count also throws, so appending has to go through push_back;
                // insert(0, c) puts c at the front.
                if (index >= this.Count())
                {
                    throw new IndexOutOfRangeException();
                }
                int i = 0;
                var pNode = First;
                while (pNode != null)
                {
                    if (i == index)
                    {
                        // The new curve goes before the node at the given index, shifting that
                        // node and those after it back by one.
                        AddBefore(pNode, value);
                        return;
                    }
                    pNode = pNode.Next;
                    i++;
                }
            }

            /// <summary>
            /// Walks the list to find the given node; if the node is not in this list nothing is
            /// inserted.
            /// </summary>
            public void insert(LinkedListNode<Curve> iter, Curve value)
            {
                var pNode = First;
                while (pNode != null)
                {
                    if (pNode == iter)
                    {
                        AddBefore(pNode, value);
                        return;
                    }
                    pNode = pNode.Next;
                }
            }
        };

        public enum ErrorCode
        {
            /// <summary>
            /// eOk is zero and every other code has a fixed explicit value, so codes keep their
            /// numbers when stored or compared as integers.
            /// </summary>
            eOk = 0,
            eUserCancel = 1,
            e0This = 2,
            e0Arg1 = 3,
            e0Arg2 = 4,
            ePerpendicularArg1Arg2 = 5,
            eEqualArg1Arg2 = 6,
            eEqualArg1Arg3 = 7,
            eEqualArg2Arg3 = 8,
            eLinearlyDependentArg1Arg2Arg3 = 9,
            eArg1TooBig = 10,
            eArg1OnThis = 11,
            eArg1InsideThis = 12,
            eUnknownError = 13,
            eLoopNotFound = 14,
            eDegenerateGeometry = 15,
            eInconsistentGeometry = 16,
            eDataIncompatible = 17,
            eInnerPointNotFound = 18,
            eNullVector = 19,
            eNullEntity = 20,
            eNullVertex = 21,
            eNullSegment = 22,
            eNullPath = 23,
            eNullRegion = 24,
            eNullPointer = 25,
            eDataMismatch = 26,
            eOpenPath = 27,
            eInvalidPoint = 28,
            eInvalidCurve = 29,
            eInvalidPath = 30,
            eInvalidInput = 31,
            eInvalidInterval = 32,
            eInvalidState = 33,
            eInvalidEntity = 34,
            eEmptyCurveList = 35,
            eOutOfMemory = 36,
            eOutOfRange = 37,
            eInvalidKnotVector = 38,
            eNotAppendToEnd = 39,
            eUnableToLinkPath = 40,
            eOutOfIterationLimit = 41,
            eGeomLibException = 42,
            eDivideByZero = 43,
            eOverlapPath = 44,
            eIntersectionNotFound = 45,
            eClosedPathNotFound = 46,
            eBackupDataNotFound = 47,
            eInconsistentResults = 48,
            eSingularMatrix = 49,
            eNonSquareMatrix = 50,
            eInvalidOperation = 51,
            eInvalidBasisMatrix = 52,
            eInvalidResult = 53,
            eNoSolution = 54,
            eInvalidAlphaMatrix = 55,
            eGeneralModelingFailures = 56,
            eUnknownException = 57,
            eCurveCurveIntException = 58,
            eCurveConversionException = 59,
            eCurveConversionFailure = 60,
            eUnableToInverseMatrix = 61,
            eUnableToTrim = 62,
            eTrimmedAreaNotFound = 63,
            eNotTrimPathInTrimmedArea = 64,
            eIterationExceedLimit = 65
        };

        public enum IslandDetection
        {
            kNormal = 0,
            kOuter = 1,
            kIgnore = 2
        };

        public interface Path
        {
            //First->Last Direction
            int numOfSegments();
            void getSegments(ref CommonArray<Segment> segments);
            bool isClosed();
        };

        public interface Region
        {
            bool getBoundary(int index, ref CommonArray<Segment> segments);

            int numOfBoundaries();

            bool getOuterBoundary(ref CommonArray<Segment> segments);

            bool getInnerBoundary(int index, ref CommonArray<Segment> segments);

            int numOfInnerBoundaries();

            Region getInnerRegion(int i);

            int numOfInnerRegions();

            Box2 getExtents();

            bool isInnerRegion();

            bool isNull();

            bool isOuterBoundaryChanged();

            void getBoundaries(ref CommonArray<CommonArray<Segment>> boundaries);

            void getAllBoundaries(ref CommonArray<CommonArray<Segment>> boundaries);

            Point2d seedPoint();
        };

        public interface Segment
        {
            Curve curve();
            Curve2d asGeCurve();
            bool getEndPoints(ref Point2d startPoint, ref Point2d endPoint);
            Curve.Dir curveDir();
            Box2 getExtents();
            bool isClosed();
            bool isGapBridge();
            bool isNull();
            bool getEdgeList(ref CommonArray<Curve2d> edgeList);
        };

        /// <summary>
        /// Only the candidate curves and the point are required; island detection defaults to
        /// kOuter, and range and normalizationMatrix default to null.
        /// </summary>
        ErrorCode computeRegions(CurvePtrList candidateCurves, Point2d point, IslandDetection islandDetection = IslandDetection.kOuter, Box2 range=null, Matrix3 normalizationMatrix=null);

        /// <summary>
        /// openPaths is passed by ref so the implementation can fill it alongside the returned
        /// error code.
        /// </summary>
        ErrorCode computeRegions(CurvePtrList candidateCurves, IRegionBuilder.IslandDetection islandDetection, ref CommonArray<Path> openPaths, bool bSeparate);

        ErrorCode trimHatch(DbHatch pHatch, ref CurvePtrList cuttingCurves, Point2d pickPoint);

        bool getNormalizationMatrix(ref Matrix3 matrix);

        void setHPGAPTOL(double tol);

        double hpgaptol();

        Region getOuterRegion(int i);

        int numOfOuterRegions();

        Point2d getPickPoint();

        double pixelDensityPerUnitSquare();

        void clear();

        void DeleteThis();
    }
};
