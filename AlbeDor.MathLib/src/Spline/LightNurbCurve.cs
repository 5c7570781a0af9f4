using AlbeDor.MathLib.Hatch;
using System;
using System.Linq;

namespace AlbeDor.MathLib.Spline
{
    internal class LightNurbCurve
    {
        public ArrayView<double> knots;
        public ArrayView<RegionPoint3D> points;
        public ArrayView<double> weights;

        private bool isNull()
        {
            return knots.data() == null;
        }
        private double startParam()
        {
            // With a clamped knot vector, the first degree + 1 knots are equal, so this index is
            // the start of the domain.
            return knots[degree()];
        }
        private double endParam()
        {
            // Index points.size() is the first of the end knots, so this is the end of the domain.
            return knots[points.size()];
        }
        private double midParam()
        {
            return 0.5 * (startParam() + endParam());
        }

        /// <summary>
        /// Degree follows from the sizes, for example 7 knots and 4 points give degree 2. Every
        /// other query relies on that relation holding.
        /// </summary>
        private int degree()
        {
            return knots.size() - points.size() - 1;
        }
        public void reset()
        {
            destroy();
            knots.reset();
            points.reset();
            weights.reset();
        }
        private void destroy()
        {
        }

        public void borrowFrom(ArrayView<double> iKnots, ArrayView<RegionPoint3D> iPoints, ArrayView<double> iWeights)
        {
            // Reset first so the curve drops its previous views before taking the new ones.
            reset();
            initBorrowFrom(iKnots, iPoints, iWeights);
        }

        public static LightNurbCurve borrowFromAndCreate(ArrayView<double> iKnots, ArrayView<RegionPoint3D> iPoints, ArrayView<double> iWeights)
        {
            LightNurbCurve curNurb = new LightNurbCurve();
            // A new instance holds nothing yet, so no reset is needed before borrowing.
            curNurb.initBorrowFrom(iKnots, iPoints, iWeights);
            return curNurb;
        }
        private void initBorrowFrom(ArrayView<double> iKnots, ArrayView<RegionPoint3D> iPoints, ArrayView<double> iWeights)
        {
            // The views refer to the caller's arrays, and the caller keeps ownership of them.
            knots = new ArrayView<double>(iKnots);
            points = new ArrayView<RegionPoint3D>(iPoints);
            weights = new ArrayView<double>(iWeights);
        }

        public void evaluate(double iParam, ArrayView<RegionVector3D> oDerivatives, double iKnotTolerance)
        {
            // The number of derivatives asked for comes from the output size; index 0 receives the
            // point itself.
            int nDerivOrder = oDerivatives.size() - 1;
            int nDegree = degree();
            int nKnotIndex = LightNurbsUtils.findSpan(iParam, nDegree, knots, iKnotTolerance, false);

            MatrixView<double> spanBasisValues = new MatrixView<double>(nDerivOrder + 1, nDegree + 1, 0.0);
            LightNurbsUtils.calcBasisFuncsDeBoor(iParam, nDegree, nDerivOrder, nKnotIndex, knots, spanBasisValues);

            ArrayView<double> rationalCurveDerivatives = new ArrayView<double>(nDerivOrder + 1, 0.0);

            // Each i-th derivative is calculated separately.
            // This is because summation of product of derivatives is used and should be done for each component of the point.
            // It's better to normalize the vector once per component than to do it for every component.
            for (int i = 0; i <= nDerivOrder; ++i)
            {
                LightNurbsUtils.blendControlPointsCurve(nKnotIndex, nDegree, points, weights, spanBasisValues.getRow(i),
                       ref oDerivatives, i, ref rationalCurveDerivatives, i);
            }

            // Empty weights mean a non-rational curve, so the blended values are already final and
            // need no homogeneous projection.
            if (!weights.isEmpty())
            {
                LightNurbsUtils.projectHomogeneousDerivativesCurve(oDerivatives, rationalCurveDerivatives);
            }
        }

        public NurbCurve3d createGeCurve3d(double iKnotTolerance = 1.0e-9)
        {
            NurbCurve3d pGeNurb = new NurbCurve3d();
            pGeNurb.m_impl.set(degree()
                , knots.data(), knots.size()
                , iKnotTolerance
                , points.data(), points.size()
                , weights.isEmpty() ? null : weights.data()
                , false, true, true);
            return pGeNurb;
        }

        public bool splitAt(double iParam, ref NurbCurve3d oPrefix, ref NurbCurve3d oSuffix, double iKnotTolerance)
        {
            ArrayView<double> prefixKnots = new ArrayView<double>();
            ArrayView<double> suffixKnots = new ArrayView<double>();
            ArrayView<RegionPoint3D> prefixPoints = new ArrayView<RegionPoint3D>();
            ArrayView<RegionPoint3D> suffixPoints = new ArrayView<RegionPoint3D>();
            ArrayView<double> prefixWeights = new ArrayView<double>();
            ArrayView<double> suffixWeights = new ArrayView<double>();
            // The two curves are built from the arrays whatever the result; on false those arrays
            // stay default-constructed.
            bool splitted = splitAt(iParam, ref prefixKnots, ref prefixPoints, ref prefixWeights,
                  ref suffixKnots, ref suffixPoints, ref suffixWeights, new CommonAlloc(), iKnotTolerance);

            oPrefix = new NurbCurve3d();
            oPrefix.m_impl.set(degree()
                , new KnotVector(prefixKnots.MakeList(), iKnotTolerance)
                , prefixPoints.MakeList()
                , prefixWeights.MakeList(), false, true);
            oSuffix = new NurbCurve3d();
            oSuffix.m_impl.set(degree()
                , new KnotVector(suffixKnots.MakeList(), iKnotTolerance)
                , suffixPoints.MakeList()
                , suffixWeights.MakeList(), false, true);

            return splitted;

        }

        public bool splitAt(double iParam, ref ArrayView<double> oPrefixKnots, ref ArrayView<RegionPoint3D> oPrefixPoints, ref ArrayView<double> oPrefixWeights
         , ref ArrayView<double> oSuffixKnots, ref ArrayView<RegionPoint3D> oSuffixPoints, ref ArrayView<double> oSuffixWeights, CommonAlloc iAllocator, double iKnotTolerance)
        {
            int nDegree = degree();

            // Splitting within the knot tolerance of either end would leave an empty or degenerate
            // piece, so such parameters give false and leave all outputs untouched.
            if (iParam <= knots[nDegree] + iKnotTolerance
                || iParam >= knots[points.size()] - iKnotTolerance)
            {
                return false;
            }

            int nSpan = 0;
            int nMult = 0;
            LightNurbsUtils.findSpanMult(iParam, nDegree, knots, ref nSpan, ref nMult, iKnotTolerance);
            // A knot already repeated more than the degree cannot take the extra insertions the
            // split needs, so the split is refused.
            if (nMult > nDegree)
            {
                return false;
            }

            // Compute New Knot Vectors

            int nMaxKnotInPrefix = nDegree + 1;
            int nMinKnotIdxInSuffix = nSpan + 1;
            int nCPNum = nMinKnotIdxInSuffix - nMaxKnotInPrefix;
            int nOldCPNum = nMinKnotIdxInSuffix - nMult;
            int nOrigCP = points.size();
            bool bNonUniformWeight = weights.size() > 0;

            // Memory allocation

            oPrefixPoints = ArrayView<RegionPoint3D>.AllocForPoint3d(nOldCPNum);
            // The suffix keeps every original point from nCPNum on, plus the points recomputed by
            // de Boor.
            oSuffixPoints = ArrayView<RegionPoint3D>.AllocForPoint3d(nOrigCP - nCPNum);
            if (bNonUniformWeight)
            {
                oPrefixWeights.Alloc(oPrefixPoints.size(), 0.0);
                oSuffixWeights.Alloc(oSuffixPoints.size(), 0.0);
            }
            oPrefixKnots.Alloc(oPrefixPoints.size() + nMaxKnotInPrefix, 0.0);
            // Both knot vectors are sized as point count plus degree + 1, which keeps degree =
            // knots - points - 1 true for each piece.
            oSuffixKnots.Alloc(oSuffixPoints.size() + nMaxKnotInPrefix, 0.0);
            // Fill the new knot vectors from the original one.

            // Number of new CP in prefix isn't nDegree + 1, but nSpan - nMult + 1. So, number of new CP in suffix is more :).
            // This is because prefix and suffix share only one CP.  
            // Let's fill the CP from the original CP.
            ListWrapper<RegionPoint3D>.MemcpyT(oPrefixPoints.data(), points.data(), nCPNum); // Copy all new CP from the original CP points in prefix.
            // The first nOldCPNum - nCPNum suffix slots are left open here; curveSplitEvalDeBoor
            // fills them in Stage 2.
            ListWrapper<RegionPoint3D>.MemcpyT(oSuffixPoints.data() + (nOldCPNum - nCPNum), points.data() + nOldCPNum, nOrigCP - nOldCPNum); // Copy all new CP from the original CP points in suffix.

            // The same but for CP weights.
            if (bNonUniformWeight) //btw, if bNonUniformWeight is true, then points.size() == weights.size()
            {
                ListWrapper<double>.MemcpyT(oPrefixWeights.data(), weights.data(), nCPNum);
                ListWrapper<double>.MemcpyT(oSuffixWeights.data() + (nOldCPNum - nCPNum), weights.data() + nOldCPNum, nOrigCP - nOldCPNum);
            }

            // And knots.
            ListWrapper<double>.MemcpyT(oPrefixKnots.data(), knots.data(), nOldCPNum);
            ListWrapper<double>.MemcpyT(oSuffixKnots.data() + nMaxKnotInPrefix, knots.data() + nMinKnotIdxInSuffix, nOrigCP - nMinKnotIdxInSuffix + nMaxKnotInPrefix);

            ArrayView<RegionPoint3D> oldSuffixCP;
            ArrayView<double> tmpCPWeights;
            for (int i = 0; i < nMaxKnotInPrefix; ++i)
            {
                // Let's also fill the (nMaxKnotInPrefix) last knots in prefix 
                //  and (nMaxKnotInPrefix) first in suffix.
                oPrefixKnots[nOldCPNum + i] = oSuffixKnots[i] = iParam;
            }

            // There are some CP we should refresh. Let's calculate them.
            // It's easier to use deBoorEvaluate call for all CP.
            // To do it, all the points before the first refreshing, should be copied to the
            // temporary buffer and passed as deBoor control points.
            // 
            // Stage 1
            // Allocate temporary memory.
            oldSuffixCP = ArrayView<RegionPoint3D>.AllocForPoint3d(nOldCPNum - nCPNum);
            // This buffer is allocated even for non-rational curves; it is only filled and read
            // when weights are present.
            tmpCPWeights = ArrayView<double>.AllocForT(nOldCPNum - nCPNum, 0.0);
            // Stage 1, cont't
            // Prepare the control input of deBoorEvaluate
            ListWrapper<RegionPoint3D>.MemcpyT(oldSuffixCP.data(), points.data() + nCPNum, nOldCPNum - nCPNum);
            if (bNonUniformWeight)
            {
                ListWrapper<double>.MemcpyT(tmpCPWeights.data(), weights.data() + nCPNum, nOldCPNum - nCPNum);
            }
            // Stage 1, end

            // Stage 2
            // finally, evaluateDeBoor output will be in Suffix CP.
            // Let's start evaluating only from index nDegree+1 by the following call
            LightNurbsUtils.curveSplitEvalDeBoor(nMaxKnotInPrefix, nOldCPNum - nCPNum - 1,
                                  iParam, knots.data() + nCPNum,
                                  oldSuffixCP.data(), bNonUniformWeight ? tmpCPWeights.data() : null,
                                  oSuffixPoints.data(), oSuffixWeights.data());
            // Stage 2, end

            ListWrapper<RegionPoint3D>.MemcpyT(oPrefixPoints.data() + nCPNum, oldSuffixCP.data(), nOldCPNum - nCPNum);
            if (bNonUniformWeight)
            {
                ListWrapper<double>.MemcpyT(oPrefixWeights.data() + nCPNum, tmpCPWeights.data(), nOldCPNum - nCPNum);
            }

            return true;
        }
    }
}
