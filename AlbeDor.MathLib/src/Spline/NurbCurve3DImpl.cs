/*
 * Keeps a NURBS curve in two interchangeable forms: fit data (fit points, optional end tangents,
 * fit tolerance, knot parameterization) and definition data (degree, knots, control points,
 * optional weights). Most accessors first call FAST_UPDATENURBSDATA, which rebuilds control points
 * and knots from the fit points through updateNurbsData whenever fit points exist but control
 * points do not. The getFitData methods call FAST_UPDATEFITDATA, which derives fit points from the
 * control points through buildFitData when m_lazyFitData is set. The main set overload normalizes
 * three accepted knot-vector lengths, clamps open ends and marks closed curves periodic.
 * Evaluation, splitting and sampling go through LightNurbCurve views over the member lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlbeDor.MathLib.Hatch;

namespace AlbeDor.MathLib.Spline
{
    /// <summary>
    /// Implementation class for NurbCurve3d.
    /// 
    /// Supports fit points, control points (poles), weights (rational curves), and convenient transition
    /// between the later and the former. Note that there's often a subtle difference, e.g. 
    /// NURBS curve ends can be tangent or position continuous, which means they may not match the fit points.
    /// 
    /// Implements NURBS curves lazily. Whenever the curve data is changed, only the fit data is updated.
    /// NURBS data will be generated on demand when some method requested.
    /// </summary>
    internal class NurbCurve3DImpl
    {
        /// <summary>
        /// Holds four int fields used as on/off switches and the dimension code. Each setter
        /// returns the same instance, so calls can be chained.
        /// </summary>
        private class ImplFlags
        {
            public int m_dim;
            public int m_bStartTgDefined;
            public int m_bEndTgDefined;
            public int m_bEvalMode;
            /// <summary>
            /// Only the low bit is kept, so dim() reports 2 or 3. For example, setDim(3) stores 1
            /// and dim() returns 3, while setDim(2) or setDim(4) stores 0 and dim() returns 2.
            /// </summary>
            public void setDim(int v) { m_dim = v & 1; }
            public int dim() { return m_dim + 2; }
            public ImplFlags setStartTgDefined(bool v) { m_bStartTgDefined = v ? 1 : 0; return this; }
            public bool startTgDefined() { return m_bStartTgDefined != 0; }
            public ImplFlags setEndTgDefined(bool v) { m_bEndTgDefined = v ? 1 : 0; return this; }
            public bool endTgDefined() { return m_bEndTgDefined != 0; }
            public ImplFlags setEvalMode(bool v) { m_bEvalMode = v ? 1 : 0; return this; }
            public bool evalMode() { return m_bEvalMode != 0; }
        };
        // member variables

        private ImplFlags m_flags = new ImplFlags();
        /// <summary>
        /// Set only by makeClosed, and only when set() is asked for a periodic curve whose ends
        /// meet within GTol. set() and purgeNurbsData reset it to false.
        /// </summary>
        private bool m_bPeriodic; // True if NURBS curve is closed. Note that the geometric curve can both be non-periodic and closed
        /// <summary>
        /// set() rejects negative values. updateNurbsData always produces degree 3.
        /// </summary>
        private int m_degree;
        /// <summary>
        /// Used by both forms. Under kCustomParameterization, purgeNurbsData keeps it, and
        /// updateNurbsData reuses it as the interpolation knots.
        /// </summary>
        private KnotVector m_knots = new KnotVector(1e-9);
        /// <summary>
        /// set() first makes it unbounded, then bounds it to [knots[degree], knots[numCP]].
        /// startParam and endParam fall back to those knot values while it is unbounded.
        /// </summary>
        private RegionInterval m_interval = new RegionInterval();
        /// <summary>
        /// An empty list means there is no definition data. FAST_UPDATENURBSDATA treats that state
        /// as the signal to rebuild from fit points.
        /// </summary>
        private List<RegionPoint3D> m_points = new List<RegionPoint3D>();
        /// <summary>
        /// An empty list means the curve is non-rational. Otherwise it holds one weight per control
        /// point.
        /// </summary>
        private List<double> m_weights = new List<double>();
        /// <summary>
        /// A non-empty list is what hasFitData tests. setFitPoints never stores two equal points in
        /// a row.
        /// </summary>
        private List<RegionPoint3D> m_fitPoints = new List<RegionPoint3D>();
        private RegionVector3D m_startTangent = new RegionVector3D();
        private RegionVector3D m_endTangent = new RegionVector3D();
        /// <summary>
        /// When its equalPoint exceeds GTol's and there are more than two fit points,
        /// updateNurbsData replaces the exact interpolation with a tolerance-limited approximation.
        /// </summary>
        private CommonTol m_fitTol = CommonTol.GTol;
        /// <summary>
        /// constructorInit overwrites this initial value with kChord.
        /// </summary>
        private KnotParameterization m_knotParameterization = KnotParameterization.kNotDefinedKnotParam;
        /// <summary>
        /// Holds per-segment fit data, which buildFitData collects when it splits the curve at
        /// interior knots of multiplicity 3. Under custom parameterization, updateNurbsData
        /// rebuilds the curve segment by segment from these entries.
        /// </summary>
        private List<FitData> m_aFitPart = new List<FitData>();
        /// <summary>
        /// When true and no fit points are stored, FAST_UPDATEFITDATA regenerates them from the
        /// definition data.
        /// </summary>
        private bool m_lazyFitData;
        /// <summary>
        /// set(), purgeNurbsData and constructorInit reset it to zero. lazyValidation also clears
        /// it.
        /// </summary>
        private int m_validationFlags;
        // enums

        public enum KnotParameterization
        {
            /// <summary>
            /// 节点参数化
            /// </summary>
            kChord,
            /// <summary>
            /// 弦长开平方方式
            /// </summary>
            kSqrtChord,
            /// <summary>
            /// 节点均匀参数化方式
            /// </summary>
            kUniform,
            /// <summary>
            /// 自定义参数化方式
            /// </summary>
            kCustomParameterization = 15,
            /// <summary>
            /// With this value, updateNurbsData returns without building anything, so the curve
            /// keeps no control points.
            /// </summary>
            kNotDefinedKnotParam = 16
        }

        // helper methods

        /// <summary>
        /// If NURBS data isn't defined, update it from fit data, since usually stuff that
        /// changes geometry affects fit data. Of course, we don't need to store the geometry
        /// then, because it can be generated on the fly (when needed)
        /// </summary>
        private void FAST_UPDATENURBSDATA()  /*EnsureNurbsData EnsureGeometryDataUpdated*/
        {
            // Rebuilds only when fit points exist and control points are absent. Once built, the
            // control points are reused until a purge empties them.
            if (this.hasFitData() && m_points.Count() == 0)
            {
                // updateNurbsData ends in set(..., bPurgeFitData: false), so the fit points that
                // produced the geometry survive the rebuild.
                updateNurbsData();
            }
        }

        private void FAST_UPDATEFITDATA()  /* EnsureFitData EnsureFitDataUpdated   */
        {
            // Runs only when no fit points are present and m_lazyFitData is set. The flag is
            // raised by set() with bPurgeFitData false, or by purgeFitDataInternal(true), whenever
            // fit data existed at that time.
            if (!hasFitData() && m_lazyFitData)
            {
                buildFitData(m_knotParameterization);
            }
        }

        /// <summary>
        /// One segment's worth of fit data. buildFitData fills it from a split-off sub-curve, and
        /// updateNurbsData reads the fit points, tangents and knots back to rebuild that segment.
        /// </summary>
        public class FitData
        {
            public List<RegionPoint3D> m_fitPoints = new List<RegionPoint3D>();
            public RegionVector3D m_startTangent = new RegionVector3D();
            public RegionVector3D m_endTangent = new RegionVector3D();
            public bool m_bTgExist;
            public CommonTol m_fitTol = CommonTol.GTol;
            public KnotVector m_knots = new KnotVector(1e-9);

            public FitData()
            {
                m_bTgExist = false;
            }
        };


        // common. Settings/Getters(Accessors)

        private void constructorInit(int dim)
        {
            // Resets every setting, so a new curve has no tangents, no control points, degree 0
            // and kChord parameterization. As a result, updateNurbsData builds chord-length knots
            // unless the parameterization is changed.
            m_lazyFitData = false;
            m_flags.setDim(dim);
            m_bPeriodic = false;
            m_flags.setStartTgDefined(false);
            m_flags.setEndTgDefined(false);
            m_knotParameterization = KnotParameterization.kChord;
            m_flags.setEvalMode(false);
            m_degree = 0;
            m_validationFlags = 0;
        }

        public NurbCurve3DImpl(int dim)
        {
            constructorInit(dim);
        }

        public NurbCurve3DImpl(int dim, List<RegionPoint3D> fitPoints, RegionVector3D startTangent,
                               RegionVector3D endTangent, bool startTangentDefined, bool endTangentDefined, KnotParameterization knotParam, CommonTol fitTolerance = null)
        {
            constructorInit(dim);
            // Runs while the parameterization is still kChord, so duplicate removal never touches
            // m_knots here. No control points are built in this constructor; they appear on first
            // access through FAST_UPDATENURBSDATA.
            setFitPoints(fitPoints);
            m_fitTol = (fitTolerance == null) ? CommonTol.GTol : fitTolerance;
            // The tangent flags are taken from the two bool arguments, not from whether the
            // vectors have zero length.
            m_startTangent = new RegionVector3D(startTangent);
            m_endTangent = new RegionVector3D(endTangent);
            m_flags.setStartTgDefined(startTangentDefined);
            m_flags.setEndTgDefined(endTangentDefined);
        }
        /// <summary>
        /// 使用控制点构造NurbCurve3DImpl实例
        /// </summary>
        /// <param name="degree">Curve 的阶数</param>
        /// <param name="knots">节点向量</param>
        /// <param name="cntrlPnts">控制点</param>
        /// <param name="weights">控制点对应的权重</param>
        /// <param name="isPeriodic">是否闭合</param>
        public NurbCurve3DImpl(
            int dim,
            int degree,
            KnotVector knots,
            List<RegionPoint3D> cntrlPnts,
            List<double> weights, bool isPeriodic)
        {
            // Forwards to the KnotVector overload, which checks list lengths before the main set
            // runs.
            constructorInit(dim);
            set(degree, knots, cntrlPnts, weights, isPeriodic);
        }

        /// <summary>
        /// Accepts knots in three forms. nKt == nCP - 1 + 2 with isPeriodic (one more knot than
        /// control points) is wrapped. nKt == nCP is expanded to a clamped vector. nKt == nCP +
        /// degree + 1 is used as is. Any other count throws InvalidDataException. The control
        /// points, weights and knots are then written to the members, adjusted by
        /// fixOverMultipleKnots, clamped if the ends are open, and the interval is bounded.
        /// </summary>
        public NurbCurve3DImpl set(int degree, ListWrapper<double> knots, int nKt, double ktTol,
                     ListWrapper<RegionPoint3D> cntrlPnts, int nCP, ListWrapper<double> weights,
                     bool isPeriodic = false, bool bPurgeFitData = true, bool checkContinuous = true)
        {
            m_knots.setTolerance(ktTol);
            // The flag stays set only when fit data is kept and either existed or was already
            // lazily available. Purging therefore always clears it.
            m_lazyFitData = !bPurgeFitData && (m_lazyFitData || hasFitData());
            if (bPurgeFitData)
            {
                // If fit points exist without control points, purgeFitDataInternal first builds
                // definition data from them and then drops the fit points. That definition data is
                // overwritten below.
                purgeFitData();
            }
            m_validationFlags = 0;

            if (degree < 0) { throw new InvalidDataException(); }
            m_degree = degree;
            // The interval is made unbounded so that any use during this call falls back to knot
            // values. It is bounded again after the knots are final.
            m_interval.set(); // unbound

            // With no control points the curve becomes empty, and a non-empty knot list is then
            // rejected.
            if (nCP == 0)
            {
                purgeNurbsData();
                if (nKt > 0) { throw new InvalidDataException(); }
                return this;
            }
            // knots must be non-decreasing
            for (int i = 1; i < nKt; i++)
            {
                // Equal neighbours are allowed, so {0,1,1,2} passes while {0,2,1} throws.
                if (knots[i - 1] > knots[i]) { throw new InvalidDataException(); }
            }

            // The KnotVector overload passes null for an empty weight list, so a rational curve
            // needs a non-null list.
            bool bRational = (weights != null);

            // These default sources are used when the knots are already full length. The branches
            // below replace them with wrapped or expanded lists.
            ListWrapper<RegionPoint3D> inCntrlPnts = ListWrapper<RegionPoint3D>.CopyFrom(cntrlPnts);
            List<RegionPoint3D> inCntrlPntsTemp = new List<RegionPoint3D>();
            ListWrapper<double> inWeights = (weights == null) ? null : ListWrapper<double>.CopyFrom(weights);
            List<double> inWeightsTemp = new List<double>();
            ListWrapper<double> inKnots = null;

            KnotVector inKnotsTemp = new KnotVector(1e-9);
            // Periodic wrap. Example: degree 3, control points P0..P3 and knots {0,1,2,3,4}
            // produce control points P1,P2,P3,P0,P1,P2,P3 and knots {-3,-2,-1,0,1,2,3,4,5,6,7}.
            // The result has 7 points and 11 = 7 + 3 + 1 knots.
            if (isPeriodic && nCP == nKt - 1)
            {
                // The weights are wrapped in the same order as the points, so each wrapped point
                // keeps its weight.
                if (bRational)
                {
                    ListUtils.setLogicalLength(inWeightsTemp, nCP + degree, 0.0);
                    for (int i = 0; i < nCP; i++)
                    {
                        inWeightsTemp[degree + i] = weights[i];
                    }
                    for (int i = 0; i < degree; i++)
                    {
                        inWeightsTemp[i] = weights[nCP - degree + i];
                    }
                    inWeights = new ListWrapper<double>(inWeightsTemp);
                }
                ListUtils.setLogicalLengthForPoint3D(inCntrlPntsTemp, nCP + degree);
                for (int i = 0; i < nCP; i++)
                {
                    inCntrlPntsTemp[degree + i] = new RegionPoint3D(cntrlPnts[i]);
                }
                for (int i = 0; i < degree; i++)
                {
                    inCntrlPntsTemp[i] = new RegionPoint3D(cntrlPnts[nCP - degree + i]);
                }
                inCntrlPnts = new ListWrapper<RegionPoint3D>(inCntrlPntsTemp);
                // The wrapped list has degree extra points, so nCP grows by degree before the knot
                // length is derived from it.
                nCP += degree;
                inKnotsTemp.setLogicalLength(nCP + degree + 1);

                for (int i = 0; i < nKt; i++)
                {
                    inKnotsTemp[degree + i] = knots[i];
                }
                for (int i = 0; i < degree; i++)
                {
                    // Knots added past the end repeat the spacing found at the start of the input,
                    // and knots added before the start repeat the spacing at its end. This makes
                    // the extension follow the period's spacing.
                    double delta = knots[i + 1] - knots[i];
                    inKnotsTemp[nKt + degree + i] = inKnotsTemp[nKt + degree - 1 + i] + delta;
                    delta = knots[nKt - 1 - i] - knots[nKt - 2 - i];
                    inKnotsTemp[degree - 1 - i] = inKnotsTemp[degree - i] - delta;
                }
                inKnots = inKnotsTemp.asListWrapper();
                nKt = nCP + degree + 1;
            }
            else if (nKt == nCP)
            {
                inKnotsTemp.setLogicalLength(nCP + degree + 1);
                for (int i = 0; i < degree + 1; i++)
                {
                    inKnotsTemp[i] = knots[0];
                }
                for (int i = degree + 1; i < nCP; i++)
                {
                    inKnotsTemp[i] = knots[i - 1];
                }
                for (int i = nCP; i < nCP + degree + 1; i++)
                {
                    inKnotsTemp[i] = knots[nCP - 1];
                }
                inKnots = inKnotsTemp.asListWrapper();
                nKt = inKnotsTemp.logicalLength();
            }
            else if (nKt == nCP + degree + 1)
            {
                // The knot vector is already full length for an open curve, so it is copied
                // without change.
                inKnots = knots;
            }
            else
            {
                throw new InvalidDataException();
            }

            // Old definition data is discarded only after the input checks above have passed.
            m_points.Clear();
            m_weights.Clear();
            m_knots.setPhysicalLength(0);
            ListUtils.setLogicalLengthForPoint3D(m_points, nCP);

            // Copies exactly nCP entries, which after a periodic wrap includes the degree
            // prepended points.
            Modeler.MemcpyT(new ListWrapper<RegionPoint3D>(m_points), inCntrlPnts, nCP);
            if (bRational)
            {
                ListUtils.setLogicalLength(m_weights, nCP, 0.0);
                Modeler.MemcpyT(new ListWrapper<double>(m_weights), inWeights, nCP);
            }
            m_knots.setLogicalLength(nKt);
            Modeler.MemcpyT(m_knots.asListWrapper(), inKnots, nKt);
            // A curve of degree p needs at least p + 1 control points to have one non-empty span.
            if (m_points.Count() < (degree + 1))
            {
                throw new InvalidDataException();
            }
            //更改节点以适应ACAD的算法
            LightNurbsUtils.fixOverMultipleKnots(m_degree, ref m_knots, ref m_points, ref m_weights, checkContinuous, m_knotParameterization);

            // Refreshes ktTol from the knot vector, because the call above may have changed it.
            ktTol = m_knots.tolerance();
            if (!isValid())
            {
                throw new InvalidDataException("modeling fail");
            }
            nCP = m_points.Count();
            nKt = m_knots.logicalLength();
            // Clamping is checked by comparing knots[0] with knots[degree], and the last knot with
            // knots[nKt-degree-1], within max(ktTol, 1e-8). An open, unclamped vector, such as the
            // one from the periodic branch, is clamped on copies. The copies are adopted only if
            // clampCurve3d reports success.
            if (nKt != nCP)
            {
                double Ktol = NurbsUtils.cal_max(ktTol, 1e-8);
                if (!CommonTol.EqualDouble(m_knots[0], m_knots[degree], Ktol) || !CommonTol.EqualDouble(m_knots[nKt - degree - 1], m_knots[nKt - 1], Ktol))
                {
                    //clamping a dirty curve
                    List<RegionPoint3D> cntrlpts = new List<RegionPoint3D>(m_points);
                    List<double> inweights = new List<double>(m_weights);
                    KnotVector knots1 = new KnotVector(m_knots);
                    if (LightNurbsUtils.clampCurve3d(m_degree, knots1, cntrlpts, inweights))
                    {
                        m_points = cntrlpts;
                        m_knots = knots1;
                        m_weights = inweights;
                    }
                }
            }
            // For a clamped cubic with 5 points and knots {0,0,0,0,1,2,2,2,2}, the interval
            // becomes [knots[3], knots[5]] = [0, 2].
            m_interval.set(startKnotParam(), endKnotParam());

            // The periodic flag is not taken from the argument. It is set only if makeClosed finds
            // that the start and end points coincide within GTol.
            m_bPeriodic = false;
            if (isPeriodic)
            {
                makeClosed();
            }
            return this;
        }

        #region 使用控制点和节点向量设置当前Nurbs曲线
        /// <param name="degree">Curve 的阶数</param>
        /// <param name="knots">节点向量</param>
        /// <param name="cntrlPnts">控制点</param>
        /// <param name="weights">控制点对应的权重</param>
        /// <param name="isPeriodic">是否闭合</param>
        public NurbCurve3DImpl set(int degree, KnotVector knots, List<RegionPoint3D> cntrlPnts, List<double> weights, bool isPeriodic = false, bool checkContinuous = true)
        {
            // Accepts a point count equal to knots - degree - 1, equal to the knot count, or (when
            // periodic) one less than the knot count. For example, with degree 3 and 8 knots, 4
            // points, 8 points, or 7 periodic points are accepted.
            if (cntrlPnts.Count() > 0)
            {
                // we need to keep CPs and KNs consistent : KnotVector
                bool is1 = cntrlPnts.Count() != (knots.logicalLength() - degree - 1);
                bool is2 = cntrlPnts.Count() != knots.logicalLength();
                bool is3 = !((cntrlPnts.Count() == knots.logicalLength() - 1) && isPeriodic);
                if (is1 && is2 && is3)
                {
                    throw new InvalidOperationException();
                }
            }

            // Weights must be absent or match the points one to one.
            if (weights.Count() > 0 && weights.Count() != cntrlPnts.Count())
            {
                throw new InvalidOperationException();
            }
            // An empty weight list becomes null so the curve is non-rational. bPurgeFitData is
            // true, so any existing fit data is discarded.
            return this.set(degree, knots.asListWrapper(), knots.logicalLength(), knots.tolerance(),
                     new ListWrapper<RegionPoint3D>(cntrlPnts), cntrlPnts.Count(),
                     weights.Count() == 0 ? null : new ListWrapper<double>(weights), isPeriodic, true, checkContinuous);
        }
        #endregion

        // setFitData: there's more than one, because data may be set in several setter functions (degree, tolerance, fit points...)
        private NurbCurve3DImpl setFitData(List<RegionPoint3D> fitPoints, RegionVector3D startTangent, RegionVector3D endTangent,
                     KnotParameterization knotParam, CommonTol fitTol)
        {
            // setFitKnotParameterization changes nothing if no fit points remain, so the
            // parameterization takes effect only when fitPoints was non-empty.
            setFitData(fitPoints, startTangent, endTangent, fitTol);
            setFitKnotParameterization(knotParam);
            return this;
        }

        private NurbCurve3DImpl setFitData(List<RegionPoint3D> fitPoints, RegionVector3D startTangent, RegionVector3D endTangent, CommonTol fitTol)
        {
            // The control points are emptied first so the next accessor rebuilds them from the new
            // fit points. Under custom parameterization the knots are kept.
            purgeNurbsData();
            setFitPoints(fitPoints);
            m_startTangent = new RegionVector3D(startTangent);
            m_endTangent = new RegionVector3D(endTangent);
            m_fitTol = new CommonTol(fitTol);
            // A zero-length tangent means the end is left free, and updateNurbsData then imposes a
            // zero second derivative there.
            m_flags.setStartTgDefined(!startTangent.isZeroLength(null));
            m_flags.setEndTgDefined(!endTangent.isZeroLength(null));
            // Stale segment data is cleared so updateNurbsData does not rebuild from the old
            // segments.
            m_aFitPart.Clear();
            return this;
        }

        /// <summary>
        /// Tangent flags, tangent vectors and the parameterization keep their previous values. Only
        /// the points and tolerance change.
        /// </summary>
        public NurbCurve3DImpl setFitData(int degree, List<RegionPoint3D> fitPoints, CommonTol tol = null)
        {
            purgeNurbsData();
            setFitPoints(fitPoints);
            m_fitTol = (tol == null) ? CommonTol.GTol : tol;
            m_aFitPart.Clear();
            return this;
        }

        /// <summary>
        /// Drops each point equal to the one stored before it, so A,A,B is stored as A,B.
        /// </summary>
        public void setFitPoints(List<RegionPoint3D> fitPoints)
        {
            m_fitPoints.Clear();
            for (int i = 0; i < fitPoints.Count(); i++)
            {
                RegionPoint3D p = fitPoints[i];
                if (m_fitPoints.Count() > 0 &&
                    p.isEqualTo(m_fitPoints.ElementAt(m_fitPoints.Count() - 1)))
                {
                    // Clean up successive identical points
                    if ((m_knotParameterization == KnotParameterization.kCustomParameterization)
                    && (!m_knots.isEmpty()))
                    {
                        // Under custom parameterization with knots present, each dropped point
                        // also removes one knot at index 3 + i, where i is the point's position in
                        // the input list.
                        m_knots.removeAt(3 + i);
                    }
                }
                else
                {
                    m_fitPoints.Add(new RegionPoint3D(p));
                }
            }
        }

        /// <summary>
        /// Always clears the segment data. It returns false when there are no fit points. Otherwise
        /// it stores the parameterization and empties the control points, so the next access
        /// interpolates again with the new knots.
        /// </summary>
        public bool setFitKnotParameterization(KnotParameterization knotParam)
        {
            if (m_aFitPart != null && m_aFitPart.Count() > 0)
            {
                m_aFitPart.Clear();
            }

            if (!hasFitData())
                return false;

            if (knotParam == KnotParameterization.kCustomParameterization && this.knots() != null)
            {
            }
            m_knotParameterization = knotParam;
            purgeNurbsData();
            return true;
        }

        // Data manipulation/Operations

        private void purgeNurbsData()
        {
            // Custom knots carry the user's parameterization and are needed by updateNurbsData, so
            // both they and the interval survive the purge.
            if (m_knotParameterization != KnotParameterization.kCustomParameterization)
            {
                m_knots.setLogicalLength(0);
                m_interval.set();
            }

            m_points.Clear();
            m_weights.Clear();
            m_validationFlags = 0;
            m_bPeriodic = false;
        }

        private bool purgeFitData()
        {
            // Passing false means m_lazyFitData ends up false, so the discarded fit points are not
            // regenerated later.
            return purgeFitDataInternal(false);
        }

        private bool purgeFitDataInternal(bool iSaveFitData = true)
        {
            // The lazy flag survives only when saving is requested and fit data exists now or
            // could already be regenerated.
            bool savedLazy = iSaveFitData && (m_lazyFitData || hasFitData());
            m_lazyFitData = savedLazy;

            if (!hasFitData())
            {
                return false;
            }

            // The definition data has to be built from the fit points before they are cleared, or
            // the curve would be left with neither form.
            FAST_UPDATENURBSDATA();  // 不加此行则样条线拖动会与样条线填充不一致
            // The rebuild above goes through set(), which overwrites m_lazyFitData, so the saved
            // value is restored afterwards.
            m_lazyFitData = savedLazy;
            m_fitPoints.Clear();
            m_flags.setStartTgDefined(false);
            m_flags.setEndTgDefined(false);
            m_startTangent.set(0, 0, 0);
            m_endTangent.set(0, 0, 0);
            m_aFitPart.Clear();

            return true;
        }

        // Accessors
        /// <summary>
        /// Indicates whether the NURBS curve is valid or not.
        /// </summary>
        private bool isValid()
        {
            // Only checks that knots exist. An empty control-point list still counts as valid if
            // knots are present.
            return this.m_knots != null && this.m_knots.length() > 0;
        }

        /// <summary>
        /// Reading the degree can trigger interpolation from fit data. Before that happens,
        /// m_degree may still be 0.
        /// </summary>
        private int degree()
        {
            FAST_UPDATENURBSDATA();
            return this.m_degree;
        }

        private int order()
        {
            return degree() + 1;
        }

        private bool hasFitData()
        {
            return this.m_fitPoints.Count() > 0;
        }

        private bool hasNurbsData()
        {
            return m_points.Count() != 0;
        }

        /// <summary>
        /// Returns the same knot vector as knots() but without rebuilding it from fit data.
        /// </summary>
        private KnotVector fitKnots()
        {
            return m_knots;
        }

        private int numKnots()
        {
            FAST_UPDATENURBSDATA();
            return m_knots.logicalLength();
        }

        public KnotVector knots()
        {
            FAST_UPDATENURBSDATA(); /*自动生成节点向量*/
            return m_knots;
        }

        private List<RegionPoint3D> points()
        {
            FAST_UPDATENURBSDATA();
            return m_points;
        }

        private List<double> weights()
        {
            FAST_UPDATENURBSDATA();
            return m_weights;
        }

        /// <summary>
        /// Uses the interval bound when one is set, and otherwise the knot value at index degree.
        /// </summary>
        private double startParam()
        {
            if (m_interval.isBoundedBelow())
                return m_interval.lowerBound();
            else
                return startKnotParamChecked();
        }

        /// <summary>
        /// Does not rebuild. It requires at least degree + 1 knots.
        /// </summary>
        private double startKnotParam()
        {
            return m_knots[m_degree];
        }

        private double startKnotParamChecked()
        {
            FAST_UPDATENURBSDATA();
            // An empty or too-short knot vector yields 0.0 instead of an index error.
            if (m_degree >= m_knots.length()) { return 0.0; }
            return m_knots[m_degree];
        }

        private double endParam()
        {
            if (m_interval.isBoundedAbove())
                return m_interval.upperBound();
            else
                return endKnotParamChecked();
        }

        /// <summary>
        /// For a clamped cubic with 5 points and knots {0,0,0,0,1,2,2,2,2}, this reads knots[5] =
        /// 2, which is the first of the final four equal knots.
        /// </summary>
        private double endKnotParam()
        {
            return m_knots[m_points.Count()];
        }

        private double endKnotParamChecked()
        {
            FAST_UPDATENURBSDATA();
            var numCtrlPnts = m_points.Count();
            if (numCtrlPnts >= m_knots.length()) { return 0.0; }
            return m_knots[numCtrlPnts];
        }

        private double knotAt(int idx)
        {
            FAST_UPDATENURBSDATA();
            // Negative indices and indices past the end both throw ArgumentOutOfRangeException.
            if (idx < 0 || idx >= numKnots())
            {
                throw new ArgumentOutOfRangeException();
            }
            return m_knots[idx];
        }

        public int numControlPoints()
        {
            FAST_UPDATENURBSDATA();
            return m_points.Count();
        }

        public RegionPoint3D controlPointAt(int idx)
        {
            FAST_UPDATENURBSDATA();
            // A negative index is not tested here. It reaches the List indexer, which also throws
            // ArgumentOutOfRangeException.
            if (idx >= m_points.Count())
            {
                throw new ArgumentOutOfRangeException();
            }
            return new RegionPoint3D(m_points[idx]);
        }

        private void lazyValidation()
        {
            if (m_validationFlags == 0)
            {
                return;
            }

            if (m_validationFlags != 0)
            {
                // No re-entrancy.
                m_validationFlags = 0;
            }
        }

        /// <summary>
        /// Returns param unchanged. Wrapping of out-of-range parameters for closed curves is done
        /// in getClosedParam during evaluation.
        /// </summary>
        private double putParamInBounds(double param)
        {
            return param;
        }

        #region fit data
        /// <summary>
        /// The outputs are the member objects themselves, because List and the vector types are
        /// reference types. Changing the returned fit-point list changes this curve.
        /// </summary>
        public bool getFitData(ref List<RegionPoint3D> fitPoints, ref CommonTol fitTolerance, ref bool tangentsExist,
            ref RegionVector3D startTangent, ref RegionVector3D endTangent, ref KnotParameterization knotParam)
        {
            FAST_UPDATEFITDATA();

            // When there are no fit points, the method returns false and leaves every output as
            // the caller passed it.
            if (m_fitPoints.Count() == 0) { return false; }

            fitPoints = m_fitPoints;
            fitTolerance = m_fitTol;
            // True when either end has a defined tangent.
            tangentsExist = m_flags.startTgDefined() || m_flags.endTgDefined();
            startTangent = m_startTangent;
            endTangent = m_endTangent;
            knotParam = m_knotParameterization;

            return true;
        }

        /// <summary>
        /// Returns true if curve contains fit point data.
        /// </summary>
        public bool getFitData(ref List<RegionPoint3D> fitPoints, ref CommonTol fitTolerance, ref bool tangentsExist,
            ref RegionVector3D startTangent, ref RegionVector3D endTangent)
        {
            // Unlike the overload above, this one always overwrites the outputs and always reports
            // tangentsExist as true. The return value is the only indication of whether fit points
            // exist.
            FAST_UPDATEFITDATA();
            fitPoints = m_fitPoints;
            fitTolerance = m_fitTol;
            tangentsExist = true;
            startTangent = m_startTangent;
            endTangent = m_endTangent;
            return m_fitPoints.Count() > 0;
        }
        #endregion

        #region 样条线方法
        /// <summary>
        /// Evaluate point on curve
        /// </summary>
        private RegionPoint3D evalPoint(double param)
        {
            // The definition data is rebuilt first, so a curve holding only fit points can be
            // evaluated.
            FAST_UPDATENURBSDATA();
            if (isValid()) { param = putParamInBounds(param); }
            return BaseEvalPoint(param);
        }

        /// <summary>
        /// Evaluate point on curve, including derivatives
        /// </summary>
        private RegionPoint3D evalPoint(double param, int numDeriv, List<RegionVector3D> derivatives)
        {
            FAST_UPDATENURBSDATA();
            if (isValid()) { param = putParamInBounds(param); }
            return BaseEvalPoint(param, numDeriv, derivatives);
        }

        /// <summary>
        /// A one-element list requests only the position, which evaluate stores at index 0.
        /// </summary>
        private RegionPoint3D BaseEvalPoint(double param)
        {
            List<RegionVector3D> der = new List<RegionVector3D>() { new RegionVector3D() };
            evaluate(param, 0, der);
            return der[0].ToPoint3D();
        }

        private RegionPoint3D BaseEvalPoint(double param, int numDeriv, List<RegionVector3D> derivatives)
        {
            // The list needs numDeriv + 1 slots: index 0 receives the position and each later
            // index the next derivative. Example: numDeriv 2 appends the first and second
            // derivatives to derivatives. At most three derivatives are copied out.
            List<RegionVector3D> der = new List<RegionVector3D>();
            for (int i = 0; i <= numDeriv; i++)
            {
                der.Add(new RegionVector3D());
            }
            evaluate(param, numDeriv, der);
            if (numDeriv >= 1)
            {
                derivatives.Add(der[1]);
            }
            if (numDeriv >= 2)
            {
                derivatives.Add(der[2]);
            }
            if (numDeriv >= 3)
            {
                derivatives.Add(der[3]);
            }
            return der[0].ToPoint3D();
        }

        private void evaluate(double param, int numDeriv, List<RegionVector3D> values)
        {
            FAST_UPDATENURBSDATA();
            // On an invalid curve the values list is not written, so callers receive the default
            // vectors they passed in.
            if (!isValid())
            {
                return;
            }

            lazyValidation();

            // Closed NURBS curve can be evaluated beyond its natural parameter bounds
            param = getClosedParam(param);

            // The views cover the member lists directly. An empty weight list yields a
            // non-rational curve.
            LightNurbCurve nurbCurve = LightNurbCurve.borrowFromAndCreate(
                ArrayView<double>.constViewOf(m_knots),
                ArrayView<RegionPoint3D>.constViewOf(m_points),
                ArrayView<double>.constViewOf(m_weights)
                );

            /*将点存储在指定矢量数组中-numDeriv为这个纬度，
             * 点值是索引0的第一个条目，然后是每个第m1、m2等。*/
            ArrayView<RegionVector3D> _values = new ArrayView<RegionVector3D>(new ListWrapper<RegionVector3D>(values), numDeriv + 1);
            // The knot tolerance decides which span param falls into when it lies on or near a
            // knot.
            nurbCurve.evaluate(param, _values, m_knots.tolerance());
        }

        /// <summary>
        /// Shifts an out-of-range parameter by a whole number of periods when the first and last
        /// control points coincide within m_fitTol. Example: range [0,4] and param -1 give
        /// ceil(0.25) = 1, so the result is 3. Param 9 gives ceil(-2.25) = -2, so the result is 1.
        /// </summary>
        private double getClosedParam(double param)
        {
            double startParam = startKnotParam();
            double endParam = endKnotParam();
            if ((CommonTol.LessDouble(param, startParam, m_knots.tolerance())
                 || CommonTol.GreaterDouble(param, endParam, m_knots.tolerance()))
                && isClosedInGeneral(m_fitTol)) // expensive!
            {
                double paramRange = (endParam - startParam);
                // The ceiling picks the smallest shift that brings param to or past startParam. A
                // parameter within tolerance of either end is not shifted.
                return param + paramRange * Math.Ceiling((startParam - param) / paramRange);
            }
            return param;
        }

        private bool isRational() // const
        {
            FAST_UPDATENURBSDATA();
            // The curve is rational exactly when weights are stored.
            return m_weights.Count() != 0;
        }
        #endregion

        public void getInterval(ref RegionInterval intrvl)
        {
            // Uses the interval bounds when they are set, and otherwise the start and end knot
            // parameters.
            intrvl.set(startParam(), endParam());
        }

        #region 计算点的导数
        /// <summary>
        /// Computes a first derivative from a basis table. Row 1 of ndu, filled by
        /// dersBasisFunctions with one derivative requested, is combined with control points span -
        /// degree through span, where span is the index returned by that call.
        /// </summary>
        private static RegionVector3D NurbCurve3dImpl_der(int degree, KnotVector knots, List<RegionPoint3D> points, List<double> weights, double param)
        {
            double[,] ndu = new double[degree + 1, degree + 1];
            var spanNumber = NurbsUtils.dersBasisFunctions(knots, degree, param, 1, ndu);
            RegionVector3D result = new RegionVector3D();
            for (int j = 0; j <= degree; j++)
            {
                RegionVector3D p = ndu[1, j] * points[spanNumber - degree + j].asVector();
                result += p;
            }
            NurbsUtils.delete2DArrayD(ndu);
            return result;
        }
        #endregion

        private bool isClosedInGeneral(CommonTol tol)
        {
            FAST_UPDATENURBSDATA();
            if (!isValid())
            {
                return false;
            }

            // Compares squared distances to avoid a square root. With equalPoint 1e-3, points
            // closer than 1e-3 apart (squared distance at most 1e-6) count as closed.
            return m_points.Last().distanceSqrdTo(m_points.First()) <= (tol.equalPoint() * tol.equalPoint());
        }

        /// <summary>
        /// Returns the NURBS data for the NurbCurve3d. Note that the first control point is not duplicated in the case of a closed
        /// curve where the first and last control point are the same. Also, no extra knots are returned in the case of a periodic
        /// curve, i.e. the first and last knot are the start and end parameters.
        /// </summary>
        public void getDefinitionData(ref int degree, ref bool rational, ref bool periodic, ref KnotVector knots,
                                      ref List<RegionPoint3D> controlPoints, ref List<double> weights)
        {
            // The outputs reference the member lists. If the curve is invalid, the containers
            // passed in by the caller are cleared and degree and rational are reset instead.
            FAST_UPDATENURBSDATA();
            periodic = m_bPeriodic;

            if (!isValid())
            {
                rational = false;
                degree = 0;
                knots.setLogicalLength(0);
                controlPoints.Clear();
                weights.Clear();

                return;
            }

            rational = isRational();
            degree = this.degree();
            controlPoints = m_points;
            weights = m_weights;
            knots = m_knots;
        }

        /// <summary>
        /// Interpolates the fit points with a cubic. n fit points give n + 2 control points and n +
        /// 6 knots. One tridiagonal system is solved for all control points. Each end is pinned
        /// either by a tangent equation or by a zero second derivative, and each interior fit point
        /// is matched at its knot. With a loose fit tolerance, the result is then replaced by an
        /// approximation.
        /// </summary>
        private void updateNurbsData() /*updateGeometry*/
        {
            int numFitPoints = m_fitPoints.Count();
            // Fewer than two fit points cannot define an interpolating cubic, so nothing is built
            // and the control-point list stays empty.
            if (numFitPoints < 2) { return; }

            if (m_knotParameterization == KnotParameterization.kNotDefinedKnotParam) { return; }  // Autocad just returns. no Exception

            ListWrapper<RegionPoint3D> fitPoints = new ListWrapper<RegionPoint3D>(m_fitPoints);
            // Holds n + 1, the index of the last control point. The system and the point list
            // below have n + 2 entries, and the knot vector has (n + 1) + 5 = n + 6.
            int numCntrlPts = numFitPoints + 1;
            KnotVector gtKnotsPtr = new KnotVector(1e-9);
            gtKnotsPtr.setTolerance(m_knots.tolerance());
            gtKnotsPtr.setPhysicalLength(numCntrlPts + 5);
            gtKnotsPtr.setLogicalLength(numCntrlPts + 5);
            //生成样条
            if (m_knotParameterization == KnotParameterization.kCustomParameterization)
            {
                // If segment data exists, each segment is rebuilt as its own cubic from its stored
                // fit points, tangents and knots. The resulting control points are joined, and the
                // whole curve is then set with the current knots.
                int numFitPart = m_aFitPart.Count();
                if (numFitPart > 0)
                {
                    List<double> dKnots = new List<double>();
                    m_knots.getDistinctKnots(dKnots);
                    List<RegionPoint3D> outputPoints = new List<RegionPoint3D>();
                    for (int iSeg = 0; iSeg < numFitPart; iSeg++)
                    {
                        var c = new NurbCurve3d(
                            m_aFitPart[iSeg].m_fitPoints,
                            m_aFitPart[iSeg].m_startTangent,
                            m_aFitPart[iSeg].m_endTangent,
                            true, true, KnotParameterization.kCustomParameterization);
                        // The segment curve is given its stored knots before its definition data
                        // is requested. getDefinitionData then interpolates with those knots.
                        c.m_impl.m_knots = new KnotVector(m_aFitPart[iSeg].m_knots);
                        int temp1 = 0;
                        bool temp2 = false;
                        bool temp3 = false;
                        KnotVector temp4 = new KnotVector(1e-9);
                        List<RegionPoint3D> pointTemp = new List<RegionPoint3D>();
                        List<double> weightsTemp = new List<double>();
                        c.getDefinitionData(ref temp1, ref temp2, ref temp3, ref temp4, ref pointTemp, ref weightsTemp);
                        // The last control point of every segment except the final one is dropped
                        // before the next segment's points are appended.
                        if (iSeg < numFitPart - 1)
                        {
                            pointTemp.RemoveAt(pointTemp.Count - 1);
                        }
                        outputPoints.AddRange(pointTemp);
                    }
                    KnotVector knots1 = new KnotVector(m_knots);
                    set(3, knots1.asListWrapper(), knots1.logicalLength(), knots1.tolerance(), new ListWrapper<RegionPoint3D>(outputPoints),
                                    outputPoints.Count(), null, false, false);
                    return;
                }
                // Custom knots are used only when their count matches the n + 6 that interpolation
                // needs. Otherwise the curve falls back to chord-length knots.
                if (m_knots.length() == (numCntrlPts + 5))
                {
                    gtKnotsPtr = new KnotVector(m_knots);
                }
                else
                {
                    m_knotParameterization = KnotParameterization.kChord;
                    m_knots.setLogicalLength(0);
                }
            }
            ListWrapper<double> gtKnots = gtKnotsPtr.asListWrapper();

            // calculate the nodes of the data
            if (m_knotParameterization != KnotParameterization.kCustomParameterization)
            {
                // The first four knots are 0 and each fit point adds one knot. Chord example:
                // points (0,0,0), (3,4,0), (3,4,12) have chords 5 and 12, giving
                // {0,0,0,0,5,17,17,17,17}. kSqrtChord gives 0, 2.236 and 5.700 instead, and
                // kUniform gives 0, 1 and 2.
                gtKnots[0] = gtKnots[1] = gtKnots[2] = gtKnots[3] = 0.0;
                switch (m_knotParameterization)
                {
                    case KnotParameterization.kChord:   // use chord lengths as knot type
                        for (int i = 0; i < numFitPoints - 1; i++)
                        {
                            gtKnots[i + 4] = gtKnots[i + 3] + fitPoints[i].distanceTo(fitPoints[i + 1]);
                        }
                        break;
                    case KnotParameterization.kSqrtChord:    // use square roots of chord lengths as knot type
                        for (int i = 0; i < numFitPoints - 1; i++)
                        {
                            gtKnots[i + 4] = gtKnots[i + 3] + Math.Sqrt(fitPoints[i].distanceTo(fitPoints[i + 1]));
                        }
                        break;
                    case KnotParameterization.kUniform:     // uniform nodes
                        for (int i = 0; i < numFitPoints - 1; i++)
                        {
                            gtKnots[i + 4] = i + 1.0;
                        }
                        break;
                    default:
                        throw new InvalidOperationException();
                }
                // The last knot value is repeated into the final four slots, clamping the end.
                gtKnots[numFitPoints + 3] = gtKnots[numFitPoints + 4] = gtKnots[numFitPoints + 5] = gtKnots[numFitPoints + 2];
            }

            // generate control points
            List<RegionPoint3D> gtPntsArrayPtr = new List<RegionPoint3D>();
            for (int i = 0, _max = numCntrlPts + 1; i < _max; i++)
            {
                gtPntsArrayPtr.Add(new RegionPoint3D());
            }
            // These are initial values for the solve. The solver's output replaces the list
            // contents.
            gtPntsArrayPtr[0] = new RegionPoint3D(fitPoints[0]);           //予以初始化
            gtPntsArrayPtr[numCntrlPts] = new RegionPoint3D(fitPoints[numFitPoints - 2]);
            // 创建三对角矩阵
            TriDiagonalMatrix aPtr = new TriDiagonalMatrix(numCntrlPts + 1);
            List<RegionPoint3D> subPtr = new List<RegionPoint3D>();
            for (int i = 0, _max = numCntrlPts + 1; i < _max; i++)
            {
                subPtr.Add(RegionPoint3D.kOrigin());
            }
            // Right-hand sides: row 0 is the first fit point and the last row is the last fit
            // point. Rows 1 and n hold the scaled tangents, or zero for a free end. The rows
            // between hold the interior fit points in order.
            ListWrapper<RegionPoint3D> subDPtr = new ListWrapper<RegionPoint3D>(subPtr);
            subDPtr[0] = new RegionPoint3D(fitPoints[0]);
            if (m_flags.startTgDefined())
            {
                // For a clamped cubic, P1 - P0 equals the start derivative times (u4 - u3) / 3.
                // Row 1 encodes that relation. Example: tangent (3,0,0) with u4 - u3 = 5 gives a
                // right-hand side of (5,0,0).
                RegionVector3D pt = m_startTangent * (gtKnots[4] - gtKnots[3]) / 3.0;
                subDPtr[1].set(pt.x, pt.y, pt.z);
            }
            for (int i = 1; i < numCntrlPts - 2; i++)
            {
                subDPtr[i + 1] = new RegionPoint3D(fitPoints[i]);
            }
            if (m_flags.endTgDefined())
            {
                RegionVector3D pt = m_endTangent * (gtKnots[numCntrlPts + 1] - gtKnots[numCntrlPts]) / 3.0;
                subDPtr[numCntrlPts - 1].set(pt.x, pt.y, pt.z);
            }
            subDPtr[numCntrlPts] = new RegionPoint3D(fitPoints[numCntrlPts - 2]);
            // In aPtr.set the first index is the control point (basis function index) and the
            // second is the equation. Row 0 pins P0 to the first fit point.
            aPtr.set(0, 0, 1.0);
            aPtr.set(1, 0, 0.0);
            if (m_flags.startTgDefined())
            {
                aPtr.set(0, 1, -1.0);
                aPtr.set(1, 1, 1.0);
                aPtr.set(2, 1, 0.0);
            }
            else
            {
                // Without a start tangent, the second derivative of the basis functions at the
                // first knot makes row 1 require a zero second derivative at the start.
                for (int k = 0; k < 3; k++)
                {
                    aPtr.set(k, 1, NurbsUtils.deBoor2Der(gtKnotsPtr, k, 3, gtKnots[0]));
                }
            }
            // Row n requires the curve value at knot gtKnots[n + 2] to equal fit point n - 1. Only
            // the three basis functions around that knot are non-zero, which keeps the matrix
            // tridiagonal.
            for (int n = 2; n < numCntrlPts - 1; n++)
            {
                for (int k = n - 1; k < n + 2; k++)
                {
                    aPtr.set(k, n, NurbsUtils.deBoor(gtKnotsPtr, k, 3, gtKnots[n + 2]));
                }
            }
            aPtr.set(numCntrlPts, numCntrlPts, 1.0);
            aPtr.set(numCntrlPts - 1, numCntrlPts, 0.0);
            // The end rows mirror the start: the last point is pinned, and the row before it takes
            // either the end tangent relation or a zero second derivative at the end knot.
            if (m_flags.endTgDefined())
            {
                aPtr.set(numCntrlPts, numCntrlPts - 1, 1.0);
                aPtr.set(numCntrlPts - 1, numCntrlPts - 1, -1.0);
                aPtr.set(numCntrlPts - 2, numCntrlPts - 1, 0.0);
            }
            else
            {
                for (int k = numCntrlPts - 2; k < numCntrlPts + 1; k++)
                {
                    aPtr.set(k, numCntrlPts - 1, NurbsUtils.deBoor2Der(gtKnotsPtr, k, 3, gtKnots[numCntrlPts + 1]));
                }
            }

            // solve the triangular set of equations
            if (!LinearEqSys.solveThomas(aPtr, subPtr, gtPntsArrayPtr))
            {
                throw new InvalidOperationException("modeling failure");
            }

            set(3, gtKnotsPtr.asListWrapper(), gtKnotsPtr.logicalLength(), gtKnotsPtr.tolerance(), new ListWrapper<RegionPoint3D>(gtPntsArrayPtr),
                gtPntsArrayPtr.Count(), null, false, false);

            // Builds a single Bézier segment from the end points and end derivatives. Each
            // interior fit point is moved toward that segment's corresponding point by at most the
            // fit tolerance. The moved points are interpolated with the same end derivatives, and
            // the result replaces the current curve.
            if (m_fitTol.equalPoint() > CommonTol.GTol.equalPoint() && numFitPoints > 2)
            {
                RegionVector3D[] stDer = new RegionVector3D[2];
                if (m_flags.startTgDefined())
                {
                    stDer[0] = new RegionVector3D(m_startTangent);
                }
                else
                {
                    // The derivative is taken GTol inside each end, so the parameter stays within
                    // the knot range.
                    stDer[0] = NurbCurve3dImpl_der(3, m_knots, m_points, m_weights, startKnotParam() + CommonTol.GTol.equalPoint());
                }
                if (m_flags.endTgDefined())
                {
                    stDer[1] = new RegionVector3D(m_endTangent);
                }
                else
                {
                    stDer[1] = NurbCurve3dImpl_der(3, m_knots, m_points, m_weights, endKnotParam() - CommonTol.GTol.equalPoint());
                }


                List<RegionPoint3D> cntrl = new List<RegionPoint3D>();
                for (int i = 0; i < 4; i++)
                {
                    cntrl.Add(new RegionPoint3D());
                }
                // A derivative D with respect to a parameter range L corresponds to Bézier legs of
                // D * L / 3 on [0,1]. Example: L = 17 and D = (1,0,0) put the second control point
                // 17/3 away from the first.
                double minDist = (endKnotParam() - startKnotParam()) / 3.0;
                cntrl[0] = new RegionPoint3D(fitPoints[0]);
                cntrl[1] = new RegionPoint3D(cntrl[0] + stDer[0] * minDist);
                cntrl[3] = new RegionPoint3D(fitPoints[numFitPoints - 1]);
                cntrl[2] = new RegionPoint3D(cntrl[3] - stDer[1] * minDist);

                List<double> knts = new List<double>();
                // The eight knots {0,0,0,0,1,1,1,1} make this helper curve a single cubic Bézier
                // over [0,1].
                for (int i = 0; i < 2 * 3 + 2; i++)
                {
                    knts.Add(0.0);
                }
                for (int i = 0; i <= 3; i++)
                {
                    knts[i] = 0;
                }
                for (int i = 4; i <= 2 * 3 + 2 - 1; i++)
                {
                    knts[i] = 1.0;
                }
                NurbCurve3DImpl temp3dnurb = new NurbCurve3DImpl(3);
                temp3dnurb.set(3, new ListWrapper<double>(knts), 8, 1e-10, new ListWrapper<RegionPoint3D>(cntrl), cntrl.Count(), null, false, true);

                // Maps a parameter of this curve onto [0,1]. With a range of 17, the fit point at
                // knot 5 maps to 5/17 ≈ 0.294.
                double param = (temp3dnurb.endKnotParam() - temp3dnurb.startKnotParam()) / (endKnotParam() - startKnotParam());
                List<RegionPoint3D> newPnts = new List<RegionPoint3D>();
                for (int i = 0; i < numFitPoints; i++)
                {
                    newPnts.Add(new RegionPoint3D());
                }
                newPnts[0] = new RegionPoint3D(fitPoints[0]);
                newPnts[newPnts.Count - 1] = new RegionPoint3D(fitPoints[numFitPoints - 1]);
                double maxCurveDistVal = m_fitTol.equalPoint();
                // For a closed run of fit points, the allowed displacement is capped at 0.9 times
                // the largest distance from the first point to any other fit point.
                if (fitPoints[0].isEqualTo(fitPoints[numFitPoints - 1]))
                {
                    double edgeDist;
                    edgeDist = -1.0;
                    for (int i = 1; i < numFitPoints; i++)
                    {
                        double dist = fitPoints[0].distanceTo(fitPoints[i]);
                        if (dist > edgeDist)
                        {
                            edgeDist = dist;
                        }
                    }
                    edgeDist *= 0.9;
                    if (edgeDist < maxCurveDistVal)
                    {
                        maxCurveDistVal = edgeDist;
                    }
                }
                for (int i = 1; i < numFitPoints - 1; i++)
                {
                    // knotAt(3 + i) is the knot assigned to fit point i by the interpolation
                    // above.
                    double param1 = knotAt(3 + i) - startKnotParam();
                    param1 *= param;
                    param1 += temp3dnurb.startKnotParam();
                    RegionPoint3D cntNew = temp3dnurb.evalPoint(param1);
                    RegionVector3D V = cntNew - fitPoints[i];
                    double dist = V.length();
                    if (dist <= maxCurveDistVal)
                    {
                        newPnts[i] = new RegionPoint3D(cntNew);
                    }
                    else
                    {
                        // A point further away than the limit moves exactly maxCurveDistVal along
                        // the line toward the Bézier point. Example: with a limit of 0.5 and a
                        // distance of 2, it moves 0.5.
                        newPnts[i] =  fitPoints[i] + V * maxCurveDistVal / dist;
                    }
                }

                // The helper's fit tolerance is GTol, so its own interpolation, triggered by
                // getDefinitionData, skips this approximation branch.
                temp3dnurb.setFitData(newPnts, stDer[0], stDer[1], m_knotParameterization, CommonTol.GTol);
                int temp1 = 0;
                bool temp2 = false;
                bool temp3 = false;
                KnotVector temp4 = new KnotVector(1e-9);
                List<RegionPoint3D> temp5 = new List<RegionPoint3D>();
                List<double> weightsTemp = new List<double>();
                temp3dnurb.getDefinitionData(ref temp1, ref temp2, ref temp3, ref temp4, ref temp5, ref weightsTemp);
                set(temp1, temp4.asListWrapper(), temp4.length(), temp4.tolerance(), new ListWrapper<RegionPoint3D>(temp5),
                    temp5.Count(), null, m_bPeriodic, false);
            }
        }
        /// <summary>
        /// Returns the start point of the NurbCurve3d.
        /// </summary>
        private RegionPoint3D startPoint()
        {
            FAST_UPDATENURBSDATA();
            // Relies on set() having clamped the curve, so at the start knot the curve passes
            // through its first control point.
            if (m_interval.lowerBound() == startKnotParam())
            {
                return m_points.First();
            }

            return evalPoint(startParam());
        }

        private RegionPoint3D endPoint()
        {
            FAST_UPDATENURBSDATA();
            if (m_interval.upperBound() == endKnotParam())
            {
                return m_points.Last();
            }

            return evalPoint(endParam());
        }

        private bool isClosed(CommonTol tol = null)
        {
            if (tol == null) tol = CommonTol.GTol;
            FAST_UPDATENURBSDATA();
            if (!isValid()) return false;

            // Fit points that close on themselves, with an interval spanning the full knot range,
            // count as closed without evaluating the curve.
            if (m_fitPoints.Count() > 0 &&
                m_fitPoints[0].isEqualTo(m_fitPoints.Last(), tol))
            {
                // additional checks needed for clampCurve to work properly.
                if ((m_interval.lowerBound() == startKnotParam())
                    && (m_interval.upperBound() == endKnotParam()))
                    return true;
            }
            // Otherwise the actual end points are compared, which may require evaluating the curve
            // when the interval is trimmed.
            return startPoint().isEqualTo(endPoint(), tol);
        }

        /// <summary>
        /// Marks the curve as periodic if its start and end point coincide.
        /// </summary>
        private NurbCurve3DImpl makeClosed()
        {
            // Only the flag changes. The geometry is left as it is.
            if (isClosed(CommonTol.GTol))
            {
                m_bPeriodic = true;
                return this;
            }
            return this;
        }

        private void makeClosedFit()
        {
        }

        private NurbCurve3DImpl elevateDegree(int plusDegree)
        {
            return this;
        }
        /// <summary>
        /// 将样条线从给定的参数点处分为两个段
        /// </summary>
        /// <param name="param">可以在startParam和endParam之间找到的参数（包括）。</param>
        /// <param name="piece1">
        /// 这将包含从startParam到param的样条曲线的段。
        /// </param>
        /// <param name="piece2">
        /// 这将包含从param到endParam的样条曲线的段。
        /// </param>
        private void getSplitCurves(double param, ref RegionCurve3d piece1, ref RegionCurve3d piece2)
        {
            FAST_UPDATENURBSDATA();
            piece1 = null;
            piece2 = null;
            if (!isValid()) { return; }
            lazyValidation();

            // The parameter may lie up to the knot tolerance outside the knot range. Beyond that
            // the method throws.
            if ((param < startKnotParam() - m_knots.tolerance()) || (param > endKnotParam() + m_knots.tolerance()))
                throw new InvalidOperationException();

            LightNurbCurve nurbCurve = LightNurbCurve.borrowFromAndCreate(
                ArrayView<double>.constViewOf(m_knots),
                ArrayView<RegionPoint3D>.constViewOf(m_points),
                ArrayView<double>.constViewOf(m_weights)
                );

            // A split at the start leaves piece1 null and puts the whole curve in piece2. A split
            // at the end does the reverse. Both pieces keep the periodic flag.
            if (Math.Abs(param - startKnotParam()) <= m_knots.tolerance())
            {
                piece2 = nurbCurve.createGeCurve3d(1e-9); ((NurbCurve3d)piece2).m_impl.m_bPeriodic = m_bPeriodic;
                return;
            }

            if (Math.Abs(param - endKnotParam()) <= m_knots.tolerance())
            {
                piece1 = nurbCurve.createGeCurve3d(1e-9); ((NurbCurve3d)piece1).m_impl.m_bPeriodic = m_bPeriodic;
                return;
            }

            NurbCurve3d[] temp = new NurbCurve3d[2];
            // If splitAt fails, both pieces stay null.
            if (nurbCurve.splitAt(param, ref temp[0], ref temp[1], m_knots.tolerance()))
            {
                piece1 = temp[0];
                piece2 = temp[1];
            }
        }
        /// <summary>
        /// 拟合插值。根据样条线的控制点、节点生成内部的拟合点、拟合点generatedParam，还有样条线的切线dStartTgVec、 dEndTgVec
        /// </summary>
        public bool buildFitData(KnotParameterization knotParam = KnotParameterization.kChord)
        {
            // Derives fit points from the current definition data while leaving that data as it
            // was. Degree and knots are snapshotted, and curves above degree 3 are temporarily
            // rebuilt as cubics. Fit points come from evaluating the curve at each distinct knot,
            // end tangents from the end control legs, and segment data from splits at knots of
            // multiplicity 3. The original definition data is restored at the end.
            if (!isValid())
            {
                return false;
            }
            lazyValidation();

            // The copies are taken before the degree reduction or clamping below changes the
            // members.
            int degreeCopy = degree();
            KnotVector KnotsCopy = new KnotVector(m_knots);
            List<double> weightsCopy = new List<double>(m_weights);
            List<RegionPoint3D> cntrlPntsCopy = new List<RegionPoint3D>(m_points);
            if (m_degree > 3)
            {
                // this is a compatibility version of the algorithm
                if (!LightNurbsUtils.isKnotsClamped(ArrayView<double>.constViewOf(m_knots), m_degree, m_knots.tolerance()))
                {
                    // The clamp modifies the member lists in place. They are replaced by the
                    // copies at the end of the method.
                    LightNurbsUtils.clampCurve3d(m_degree, m_knots, m_points, m_weights);
                }
                List<double> dKnots = new List<double>();
                m_knots.getDistinctKnots(dKnots);
                List<double> newKnots = new List<double>();
                List<RegionPoint3D> newPoints = new List<RegionPoint3D>();
                newPoints.Add(new RegionPoint3D(m_points[0]));
                // The rebuilt cubic starts with four copies of the first distinct knot, clamping
                // its start.
                for (int i = 0; i < 4; i++)
                {
                    newKnots.Add(dKnots[0]);
                }
                var nurb_tmp = new NurbCurve3d(degree(), m_knots, m_points, m_weights);
                for (int i = 1; i < dKnots.Count(); i++)
                {
                    NurbCurve3d tmp1 = null;
                    if (i == dKnots.Count() - 1)
                    {
                        tmp1 = nurb_tmp;
                    }
                    else
                    {
                        RegionCurve3d part1 = null, part2 = null;
                        nurb_tmp.m_impl.getSplitCurves(dKnots[i], ref part1, ref part2);
                        tmp1 = part1 as NurbCurve3d;
                        nurb_tmp = part2 as NurbCurve3d;
                    }

                    RegionInterval intrvl = new RegionInterval();
                    tmp1.getInterval(ref intrvl);
                    var interpSrcCurv = new InterpSourceCurve_ToNurbs(tmp1, intrvl, 1e-6);
                    HermiteCurveInterpolator3d interp3d = new HermiteCurveInterpolator3d();
                    interp3d.init(interpSrcCurv);
                    interp3d.setMinimalSamplesCount(1);
                    interp3d.run();
                    NurbCurve3d tmpNurb;
                    interp3d.createNurb3d(out tmpNurb);
                    // Skips each piece's four leading knots and its final knot, so each piece adds
                    // its interior knots plus three copies of its end knot. Example: two pieces
                    // over [0,1] and [1,2], each coming back as one Bézier, give
                    // 0,0,0,0,1,1,1,2,2,2 before the final append. The joints therefore become
                    // knots of multiplicity 3.
                    for (int j = 4; j < tmpNurb.m_impl.numKnots() - 1; j++)
                    {
                        newKnots.Add(tmpNurb.m_impl.knotAt(j));
                    }
                    // Index 0 is skipped because each piece's first control point is already the
                    // previous piece's last.
                    for (int j = 1; j < tmpNurb.m_impl.numControlPoints(); j++)
                    {
                        newPoints.Add(tmpNurb.m_impl.controlPointAt(j));
                    }
                }
                // Adds the fourth copy of the last knot, clamping the end. In the example this
                // gives 11 knots for 7 points.
                newKnots.Add(newKnots.Last());
                m_knots.CopyFrom(newKnots);
                m_points = newPoints;
                m_weights.Clear();
                m_degree = 3;
            }
            else if (degree() < 3)
            {
                elevateDegree(3 - degree());
            }

            // make an approximation
            {
                // Clears the existing fit points and tangents while keeping m_lazyFitData set.
                purgeFitDataInternal(true);
                int numCP = numControlPoints();
                List<double> encounteredKnots = new List<double>();
                List<int> knotMults = new List<int>();
                knots().getDistinctKnots(encounteredKnots, knotMults);
                int numDK = encounteredKnots.Count();

                NurbCurve3DImpl iter_impl = this;
                RegionCurve3d part;
                part = null;
                // Empties the segment list before it is rebuilt.
                ListUtils.setLogicalLengthForFitdata(m_aFitPart, 0);
                for (int i = 1; i < numDK - 1; i++)
                {
                    // Knots of multiplicity 3 mark joints where the cubic can have a corner. Each
                    // left piece gets its own fit data under custom parameterization, and the
                    // search continues on the right piece.
                    if (knotMults[i] == 3)
                    {
                        RegionCurve3d part1 = null, part2 = null;
                        iter_impl.getSplitCurves(encounteredKnots[i], ref part1, ref part2);
                        // A failed split discards all segment data collected so far, leaving the
                        // curve to be treated as a single piece.
                        if (part1 == null || part2 == null)
                        {
                            m_aFitPart.Clear();
                            break;
                        }
                        NurbCurve3d tmpNurbPtr = part1 as NurbCurve3d;
                        tmpNurbPtr.buildFitData(KnotParameterization.kCustomParameterization);
                        FitData fitPtr = new FitData();
                        tmpNurbPtr.getFitData(ref fitPtr.m_fitPoints, ref fitPtr.m_fitTol, ref fitPtr.m_bTgExist, ref fitPtr.m_startTangent, ref fitPtr.m_endTangent);
                        fitPtr.m_knots = new KnotVector(tmpNurbPtr.knots());
                        m_aFitPart.Add(fitPtr);
                        iter_impl = (part2 as NurbCurve3d).m_impl;
                        part = part2;
                    }
                }

                // The remainder after the last split becomes the final segment. With no triple
                // knots, part stays null and the segment list stays empty.
                if (part != null)
                {
                    NurbCurve3DImpl tmpNurbPtr = (part as NurbCurve3d).m_impl;
                    tmpNurbPtr.buildFitData(KnotParameterization.kChord);
                    FitData fitPtr = new FitData();
                    tmpNurbPtr.getFitData(ref fitPtr.m_fitPoints, ref fitPtr.m_fitTol, ref fitPtr.m_bTgExist, ref fitPtr.m_startTangent, ref fitPtr.m_endTangent);
                    fitPtr.m_knots = new KnotVector(tmpNurbPtr.knots());
                    m_aFitPart.Add(fitPtr);
                }

                // There is one fit point per distinct knot. For knots {0,0,0,0,1,2,2,2,2}, the
                // points are the first control point, the curve at parameter 1, and the last
                // control point.
                ListUtils.setLogicalLengthForPoint3D(m_fitPoints, numDK);
                m_fitPoints[0] = controlPointAt(0);
                m_fitPoints[m_fitPoints.Count() - 1] = controlPointAt(numCP - 1);
                for (int i = 1; i < numDK - 1; i++)
                {
                    m_fitPoints[i] = evalPoint(encounteredKnots[i]);
                }

                RegionVector3D SPtan = new RegionVector3D(controlPointAt(1) - controlPointAt(0));
                if (!SPtan.isZeroLength(null))
                {
                    m_flags.setStartTgDefined(true);
                    // For a clamped cubic, 3 * (P1 - P0) / (u4 - u3) is the start derivative,
                    // matching the tangent row that updateNurbsData solves. Example: P1 - P0 =
                    // (1,0,0) with u4 - u3 = 2 gives (1.5,0,0).
                    m_startTangent = SPtan * 3.0 / (knotAt(4) - knotAt(3));
                }
                RegionVector3D EPtan = new RegionVector3D(controlPointAt(numCP - 1) - controlPointAt(numCP - 2));
                if (!EPtan.isZeroLength(null))
                {
                    m_flags.setEndTgDefined(true);
                    m_endTangent = EPtan * 3.0 / (knotAt(numCP) - knotAt(numCP - 1));
                }

                // Recorded so that a later rebuild from these fit points uses the requested
                // parameterization.
                m_knotParameterization = knotParam;
            }

            // The snapshot is restored, so afterwards the curve holds both the original definition
            // data and the derived fit data.
            m_degree = degreeCopy;
            m_knots = new KnotVector(KnotsCopy);
            m_points = cntrlPntsCopy;
            m_weights = weightsCopy;
            return true;
        }

        /// <summary>
        /// Returns true iff spline is closed - tangents are not considered.
        /// </summary>
        private bool isPeriodic(ref double period)
        {
            // Requires both the periodic flag and closed end points. Example: interval [0,4] gives
            // a period of 4.
            if (m_bPeriodic && isClosed())
            {
                period = endParam() - startParam();
                return true;
            }
            period = 0;
            return false;
        }
        /// <summary>
        /// Appends evenly spaced samples over the interval. Example: interval [0,4] with 5 samples
        /// gives 0, 1, 2, 3 and then 4. The end sample is omitted on a periodic closed curve, and
        /// on a closed curve whose first derivatives at both ends are equal.
        /// </summary>
        public void appendSamplePoints(int numSample, List<RegionPoint3D> pointArray,
                         List<double> pParamArray = null)
        {
            RegionInterval intrvl = new RegionInterval();
            this.getInterval(ref intrvl);

            // An unbounded interval or a count of zero or less appends nothing.
            if (!intrvl.isBounded() || numSample <= 0)
            {
                return;
            }

            double v2 = intrvl.lowerBound();
            RegionPoint3D pt = evalPoint(v2);
            pointArray.Add(pt);
            if (pParamArray != null)
            {
                pParamArray.Add(v2);
            }

            if (numSample == 1)
            {
                return; // have a single sample, return it
            }

            double vParam = intrvl.upperBound();
            // The step uses one fewer than the sample count, and the same prefix decrement leaves
            // the loop counter at count - 1. The loop then adds count - 2 interior samples.
            double delta = intrvl.length() / --numSample;
            while (--numSample != 0)
            {
                v2 += delta;
                pt = evalPoint(v2);
                pointArray.Add(pt);
                if (pParamArray != null)
                {
                    pParamArray.Add(v2);
                }
            }
            if (!isClosed())
            {
                pt = evalPoint(vParam);
                pointArray.Add(pt);
                if (pParamArray != null)
                {
                    pParamArray.Add(vParam);
                }
            }
            else
            {
                {   // closed curve: we know it's closed, but is internal closure required?
                    //  If tangents are equal, no internal closure is needed
                    //  If tangents are different or can't be checked, internal closure required

                    double dummy = 0.0;
                    bool isPic = false;
                    try
                    {
                        isPic = this.isPeriodic(ref dummy);
                    }
                    catch
                    {
                        throw;
                    }
                    if (!isPic)
                    {
                        List<RegionVector3D> stDer = new List<RegionVector3D>();
                        List<RegionVector3D> endDer = new List<RegionVector3D>();
                        // 'derivatives' suppose to hold at least 'numDeriv' elements
                        this.evalPoint(intrvl.lowerBound(), 1, stDer);
                        this.evalPoint(vParam, 1, endDer);
                        // The first derivatives at the two ends are compared. A mismatch means the
                        // curve meets itself at a corner, so the end sample is added as well.
                        if (!stDer[0].isEqualTo(endDer[0]))
                        {
                            pt = evalPoint(vParam);
                            pointArray.Add(pt);
                            if (pParamArray != null)
                            {
                                pParamArray.Add(vParam);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sample numSample points on a Nurb curve (3d).
        /// </summary>
        public void getSamplePoints(int numSample, List<RegionPoint3D> pointArray,
                                      List<double> paramArray = null)
        {
            // Both lists are cleared first, so they hold only this call's samples.
            pointArray.Clear();
            if (paramArray != null)
            {
                paramArray.Clear();
            }
            appendSamplePoints(numSample, pointArray, paramArray);
        }

        public void getSamplePoints(int numSample, List<Vector2> pointArray,
                                      List<double> paramArray = null)
        {
            pointArray.Clear();
            if (paramArray != null)
            {
                paramArray.Clear();
            }

            List<RegionPoint3D> retPts = new List<RegionPoint3D>();

            appendSamplePoints(numSample, retPts, paramArray);

            foreach (var item in retPts)
            {
                // Each sample is projected onto the XY plane by dropping its z coordinate.
                pointArray.Add(new Vector2(item.x, item.y));
            }
        }


    }
}
