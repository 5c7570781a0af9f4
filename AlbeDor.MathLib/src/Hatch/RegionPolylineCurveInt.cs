/*
 * Computes the intersections between a polyline and one other curve by testing each polyline
 * segment near that curve as a line segment, then mapping every hit back to a polyline-wide
 * parameter. The constructors and set accept the pair in either order and record in
 * m_bFirstCurveIsPolyline which side is the polyline. polyline() and curve() read that flag, so
 * compute() runs the same way for both orders while storing each intersection with its parameters
 * in the caller's curve order. compute() fills m_Intersections and sets m_bIsValid from whether
 * any hit was stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    class RegionPolylineCurveInt : RegionCurveCurveIntImpl
    {
        /// <summary>
        /// True when curve1 is the polyline; decides which curve polyline() and curve() return and
        /// the parameter order of every stored RegionXPoint.
        /// </summary>
        private bool m_bFirstCurveIsPolyline;

        /// <summary>
        /// Leaves m_bFirstCurveIsPolyline false, so polyline() reads m_pCurve2.
        /// </summary>
        public RegionPolylineCurveInt() { }

        public RegionPolylineCurveInt(RegionCurve curve1, RegionCurve curve2, CommonTol tol = null) : base(curve1, curve2, tol)
        {
            // Exactly one curve must be a polyline and the other must not be a composite curve,
            // otherwise ArgumentException. For example polyline plus line is accepted with the
            // flag true, line plus polyline with the flag false, and two polylines throw.
            if (curve1.type() != RegionEntity.Type.kPolyline && curve2.type() != RegionEntity.Type.kPolyline
               || (curve1.type() == RegionEntity.Type.kPolyline && curve2.type() == RegionEntity.Type.kPolyline)
               || (curve1.type() == RegionEntity.Type.kPolyline && curve2.type() == RegionEntity.Type.kCompositeCurve)
               || (curve1.type() == RegionEntity.Type.kCompositeCurve && curve2.type() == RegionEntity.Type.kPolyline))
                throw new System.ArgumentException();

            m_bFirstCurveIsPolyline = (curve1.type() == RegionEntity.Type.kPolyline);
        }

        public RegionPolylineCurveInt(RegionCurve curve1, RegionCurve curve2, RegionInterval range1, RegionInterval range2, CommonTol tol = null) : base(curve1, curve2, range1, range2, tol)
        {
            // Same pair check as the other constructor, applied before the flag is set.
            if (curve1.type() != RegionEntity.Type.kPolyline && curve2.type() != RegionEntity.Type.kPolyline
                || (curve1.type() == RegionEntity.Type.kPolyline && curve2.type() == RegionEntity.Type.kPolyline)
                || (curve1.type() == RegionEntity.Type.kPolyline && curve2.type() == RegionEntity.Type.kCompositeCurve)
                || (curve1.type() == RegionEntity.Type.kCompositeCurve && curve2.type() == RegionEntity.Type.kPolyline))
                throw new System.ArgumentException();

            m_bFirstCurveIsPolyline = (curve1.type() == RegionEntity.Type.kPolyline);
        }

        public RegionPolylineCurveInt(RegionPolylineCurveInt source)
        {
            SelfCopyOperator(source);
        }

        public void SelfCopyOperator(RegionPolylineCurveInt source)
        {
            // Copying onto itself returns early; otherwise the flag is copied before the base
            // state.
            if ((object)this == (object)source)
                return;

            m_bFirstCurveIsPolyline = source.m_bFirstCurveIsPolyline;
            base.SelfCopyOperator(source);
        }

        public override RegionEntity Copy()
        {
            return new RegionPolylineCurveInt(this);
        }

        public override void CopyFrom(RegionEntity pEntity)
        {
            // Any entity that is not a RegionPolylineCurveInt, including null, gives a null cast
            // and a NullReferenceException.
            RegionPolylineCurveInt pSource = pEntity as RegionPolylineCurveInt;
            if (pSource == null)
                throw new System.NullReferenceException();

            SelfCopyOperator(pSource);
        }

        public override void set(RegionCurve curve1, RegionCurve curve2, CommonTol tol = null)
        {
            // Same curve-pair check as the constructors, but a rejected pair raises
            // NullReferenceException; the flag is set before the base set stores the curves.
            if (curve1.type() != RegionEntity.Type.kPolyline && curve2.type() != RegionEntity.Type.kPolyline
                || (curve1.type() == RegionEntity.Type.kPolyline && curve2.type() == RegionEntity.Type.kPolyline)
                || (curve1.type() == RegionEntity.Type.kPolyline && curve2.type() == RegionEntity.Type.kCompositeCurve)
                || (curve1.type() == RegionEntity.Type.kCompositeCurve && curve2.type() == RegionEntity.Type.kPolyline))
                throw new System.NullReferenceException();

            m_bFirstCurveIsPolyline = (curve1.type() == RegionEntity.Type.kPolyline);
            base.set(curve1, curve2, tol);
        }

        public override void set(RegionCurve curve1, RegionCurve curve2, RegionInterval range1, RegionInterval range2, CommonTol tol = null)
        {
            // Same check and order as the three-argument set, with the ranges passed on to the
            // base.
            if (curve1.type() != RegionEntity.Type.kPolyline && curve2.type() != RegionEntity.Type.kPolyline
                || (curve1.type() == RegionEntity.Type.kPolyline && curve2.type() == RegionEntity.Type.kPolyline)
                || (curve1.type() == RegionEntity.Type.kPolyline && curve2.type() == RegionEntity.Type.kCompositeCurve)
                || (curve1.type() == RegionEntity.Type.kCompositeCurve && curve2.type() == RegionEntity.Type.kPolyline))
                throw new System.NullReferenceException();

            m_bFirstCurveIsPolyline = (curve1.type() == RegionEntity.Type.kPolyline);
            base.set(curve1, curve2, range1, range2, tol);
        }

        public override RegionCurveCurveIntImpl.ClassType classType() { return RegionCurveCurveIntImpl.ClassType.kPolylinePolylineInt2d; }

        public override bool isEqualTo(RegionEntity entity, CommonTol tol = null)
        {
            // Only another RegionPolylineCurveInt can be equal; a missing tol falls back to
            // CommonTol.GlobalTol() before the base comparison.
            if (!(entity.isKindOf(RegionEntity.Type.kCurveCurveInt)))
                return false;

            if (tol == null)
                tol = CommonTol.GlobalTol();

            if (!(entity is RegionPolylineCurveInt))
                return false;

            return base.isEqualTo(entity, tol);
        }

        protected override void compute()
        {
            // Cleared first so every early return leaves the result invalid.
            m_bIsValid = false;

            try
            {
                RegionInterval polyInterval = new RegionInterval();
                RegionInterval curveInterval = new RegionInterval();

                polyline().getInterval(ref polyInterval, false);
                curve().getInterval(ref curveInterval, false);

                RegionExtents polyExtents = polyline().orthoBoundBlock().asExtents();
                RegionExtents curveExtents = curve().orthoBoundBlock().asExtents();

                // If the bounding boxes are apart by more than equalPoint, no segment can meet the
                // curve.
                if (polyExtents.isDisjoint(curveExtents, tolerance().equalPoint()))
                    return;

                RegionPolyline poly = polyline();
                // length() is called only for length-parameterized polylines, and its return value
                // is not used.
                if (poly.isParameterizedByLength(false))
                    poly.length();

                // The shared box is grown by equalPoint so segments touching its edge within
                // tolerance are still returned by getSegments.
                RegionExtents overlaps = polyExtents.intersectWith(curveExtents, tolerance().equalPoint());
                overlaps.swell(tolerance().equalPoint());

                int startIndex = 0;
                int endIndex = 0;

                // Converts the polyline's global start and end parameters to parameters local to a
                // segment, filling startIndex and endIndex with the segments that hold them.
                double startParam = poly.globalToLocalParam(poly.startParam(), ref startIndex);
                double endParam = poly.globalToLocalParam(poly.endParam(), ref endIndex);

                List<RegionPolySegment> segmentList = new List<RegionPolySegment>();

                // find segments in polyline that possibly overlap curve
                if (poly.getSegments(overlaps, ref segmentList) != 0)
                {
                    RegionXPoint xPoint = new RegionXPoint();

                    RegionPolySegment tempSeg = null;
                    for (int index = 0; index != segmentList.Count(); index++)
                    {
                        tempSeg = segmentList.ElementAt(index);
                        if (tempSeg != null)
                        {
                            RegionLineSeg line = new RegionLineSeg(tempSeg.segment().startPoint(), tempSeg.segment().endPoint());
                            RegionInterval lineInterval = new RegionInterval();
                            line.getInterval(ref lineInterval, false);

                            // if this polyline segment contains startPoint of polyline
                            // modify tempcurve param so that intersections do not get counted twice
                            if (startIndex == tempSeg.segmentIndex() && !CommonTol.EqualDouble(lineInterval.lowerBound(), startParam, lineInterval.tolerance()))
                            {
                                // The line's lower bound moves to the local start parameter.
                                // Because the end test is an else-if, a polyline whose start and
                                // end lie in one segment only gets its lower bound changed.
                                lineInterval.setLower(startParam);
                                line.setInterval(lineInterval);
                            }
                            // if this polyline segment contains endPoint of polyline
                            // modify tempcurve param so that intersections do not get counted twice
                            else if (endIndex == tempSeg.segmentIndex() && !CommonTol.EqualDouble(lineInterval.upperBound(), endParam, lineInterval.tolerance()))
                            {
                                // The upper bound moves to the local end parameter for the segment
                                // holding the polyline's end.
                                lineInterval.setUpper(endParam);
                                line.setInterval(lineInterval);
                            }

                            // compute intersections, convert poly curve parameter to full polyline curve parameter
                            RegionCurveCurveInt intersections = new RegionCurveCurveInt(line, curve(), tolerance());

                            // Each hit gives a parameter on the line (tempP1) and one on the other
                            // curve (param2); tempP1 becomes a polyline-wide parameter through the
                            // segment index.
                            int numIntersections = intersections.numIntPoints();
                            if (numIntersections != 0)
                            {
                                double tempP1 = 0.0, tempP2 = 0.0;
                                double param2 = 0.0;

                                for (int i = 0; i < numIntersections; ++i)
                                {
                                    intersections.getIntParams(i, ref tempP1, ref param2);
                                    tempP2 = poly.localToGlobalParam(tempP1, tempSeg.segmentIndex());

                                    // Hits outside either curve's interval are dropped. lookup
                                    // skips a hit already stored within equalReal; for example a
                                    // crossing at the vertex shared by segments 2 and 3 may be
                                    // found by both segment tests, and when both map to the same
                                    // global parameter only the first is kept.
                                    if (polyInterval.contains(tempP2) && curveInterval.contains(param2))
                                    {
                                        // Parameters and segment indices are stored in curve1,
                                        // curve2 order, with 0 as the index for the non-polyline
                                        // curve.
                                        if (m_bFirstCurveIsPolyline)
                                        {
                                            if (!m_Intersections.lookup(tempP2, param2, ref xPoint, m_Tolerance.equalReal()))
                                                m_Intersections.append(new RegionXPoint(tempP2, param2, tempSeg.segmentIndex(), 0, m_Tolerance.equalReal()));
                                        }
                                        else
                                        {
                                            if (!m_Intersections.lookup(param2, tempP2, ref xPoint, m_Tolerance.equalReal()))
                                                m_Intersections.append(new RegionXPoint(param2, tempP2, 0, tempSeg.segmentIndex(), m_Tolerance.equalReal()));
                                        }
                                    }
                                }
                            }

                            tempSeg = null;
                        }
                    }
                    segmentList.Clear();
                }
            }
            catch
            {
                throw;
            }

            // Valid only when at least one intersection is stored.
            m_bIsValid = ((m_Intersections.size() > 0) ? true : false);
        }

        /// <summary>
        /// Picks the polyline side by the flag; the cast gives null if that curve is not a
        /// RegionPolyline.
        /// </summary>
        private RegionPolyline polyline()
        {
            if (!m_bFirstCurveIsPolyline)
                return (m_pCurve2 as RegionPolyline);
            else
                return (m_pCurve1 as RegionPolyline);
        }

        /// <summary>
        /// Returns whichever curve polyline() does not.
        /// </summary>
        private RegionCurve curve()
        {
            if (!m_bFirstCurveIsPolyline)
                return m_pCurve1;
            else
                return m_pCurve2;
        }
    }
}
