/*
 * Models a bounded 2D line segment as a base point, a direction and a parameter interval, where
 * the point at parameter t is m_Point + t * m_Dir. The set overloads build that form from points,
 * vectors or a tangent construction, normalising the direction so that a parameter measures
 * distance from the base point. The overlap queries share one pattern. They reject on disjoint
 * bounding blocks, then test colinearity, then project endpoints into parameter space and
 * intersect intervals. Curve types this class does not handle itself are passed to the other curve
 * with the domain arguments swapped. Ortho extents are cached in m_pOrthoExtents and cleared by
 * the methods that change the interval or base point.
 */
using System;
using System.Linq;
using System.Security.Policy;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// Start point, end point, bounds and extents are all derived from m_Interval, not from m_Point
    /// alone, so m_Point need not be the start point.
    /// </summary>
    class RegionLineSeg : RegionLinearEnt
    {
        /// <summary>
        /// The default segment starts at the origin, runs along the X axis, and has a parameter
        /// range from 0 to that axis vector's length.
        /// </summary>
        public RegionLineSeg() 
        {
            this.m_Point = new RegionPoint2D(0.0, 0.0);
            this.m_Dir = RegionVector2D.kXAxis();
            this.m_Interval.set(0.0, this.m_Dir.length());
        }

        public RegionLineSeg(RegionLineSeg source)
        {
            this.SelfCopyOperator(source);
        }

        public RegionLineSeg(RegionPoint2D point, RegionVector2D vector)
        {
            this.set(point, vector);
        }

        public RegionLineSeg(RegionPoint2D point1, RegionPoint2D point2)
        {
            this.set(point1, point2);
        }

        /// <summary>
        /// Takes the line's Start and End through an explicit conversion to RegionPoint2D and goes
        /// through set, so the result has a zero-based interval and a normalised direction.
        /// </summary>
        public RegionLineSeg(Line2d line)
        {
            this.set((RegionPoint2D)(line.Start), (RegionPoint2D)(line.End));
        }

        /// <summary>
        /// Copying is done entirely by the base class, so every field the segment uses has to be
        /// held in RegionLinearEnt for copies to be complete.
        /// </summary>
        public void SelfCopyOperator(RegionLineSeg source)
        {
            base.SelfCopyOperator((RegionLinearEnt)source);
        }

        public RegionLineSeg CopyOperator(RegionLineSeg source) 
        {
            this.SelfCopyOperator(source);
            return this;
        }

        public override bool isKindOf(RegionEntity.Type entityType)
        {
            return entityType == RegionEntity.Type.kLineSeg || base.isKindOf(entityType);
        }

        public override RegionEntity.Type type()
        {
            return RegionEntity.Type.kLineSeg;
        }

        public override RegionEntity Copy()
        {
            return new RegionLineSeg(this);
        }

        /// <summary>
        /// Only another RegionLineSeg is accepted; any other entity, including a null one, ends in
        /// InvalidCastException rather than a partial copy.
        /// </summary>
        public override void CopyFrom(RegionEntity pEntity)
        {
            RegionLineSeg regionLineSeg = pEntity as RegionLineSeg;
            if (regionLineSeg == null)
            {
                throw new InvalidCastException();
            }
            else
            {
                this.SelfCopyOperator(regionLineSeg);
            }
        }

        /// <summary>
        /// Reports the fixed range [0, 1] whatever the stored m_Interval holds.
        /// </summary>
        public override void getNaturalDomain(ref RegionInterval interval)
        {
            interval.set(0.0, 1.0);
        }

        /// <summary>
        /// Reverses the direction of travel while keeping the same interval and the same set of
        /// points: parameter t now maps to the old lower + upper - t.
        /// </summary>
        public override void reverseParam()
        {
            // Worked case: with m_Point (0,0), m_Dir (1,0) and interval [0,5], the new base is
            // (5,0) and the new direction is (-1,0). Evaluating at 0 then gives the old end (5,0),
            // and evaluating at 5 gives the old start (0,0).
            this.m_Point += (this.m_Interval.lowerBound() + this.m_Interval.upperBound()) * this.m_Dir;
            this.m_Dir = -this.m_Dir;
        }

        /// <summary>
        /// Transforms the two end points instead of the base point and direction, so scaling and
        /// shearing come out right. The result is rebuilt by set(start, end) with a fresh unit
        /// direction.
        /// </summary>
        public override void transformBy(RegionMatrix2D matrix)
        {
            RegionPoint2D start = this.m_Point + this.m_Interval.lowerBound() * this.m_Dir;
            RegionPoint2D end = this.m_Point + this.m_Interval.upperBound() * this.m_Dir;
            start.transformBy(matrix);
            end.transformBy(matrix);
            // set resets the interval to [0, new length] and moves the base point to the
            // transformed start. A nonzero lower bound from before is therefore not kept, and the
            // extents cache is cleared there.
            this.set(start, end);
        }

        /// <summary>
        /// Produces the overlapping piece as a new entity rather than as parameter ranges. It
        /// handles other lines, segments and rays; any other type yields false.
        /// </summary>
        public override bool isOverlapWith(RegionLinearEnt pOtherCurve, ref RegionLinearEnt overlapCurve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            RegionBoundBlock regionBoundBlock1 = this.orthoBoundBlock();
            RegionBoundBlock regionBoundBlock2 = pOtherCurve.orthoBoundBlock();
            // On this early return overlapCurve keeps whatever the caller passed in; it is reset
            // to null only once the boxes touch.
            if (regionBoundBlock1.isDisjoint(regionBoundBlock2, tol))
            {
                return false;
            }
            
            overlapCurve = null;
            // Only colinear curves can share a stretch of length; crossing lines meet in at most
            // one point and are reported as no overlap.
            if (this.isColinearTo(pOtherCurve, tol))
            {
                RegionEntity.Type type = pOtherCurve.type();
                switch (type)
                {
                    // An unbounded line that is colinear with this segment contains all of it, so
                    // the overlap is a copy of this segment.
                    case RegionEntity.Type.kLine:
                        {
                            overlapCurve = this.Copy() as RegionLinearEnt;
                            return true;
                        }
                    case RegionEntity.Type.kLineSeg:
                        {
                            RegionLineSeg regionLineSeg = (pOtherCurve as RegionLineSeg);
                            if (pOtherCurve as RegionLineSeg == null)
                            {
                                throw new InvalidCastException();
                            }
                            else
                            {
                                RegionPoint2D regionPoint2D = regionLineSeg.startPoint();
                                RegionPoint2D regionPoint2D2 = regionLineSeg.endPoint();
                                RegionInterval interval = new RegionInterval();
                                // Both endpoints of the other segment are mapped to this segment's
                                // parameters. When the directions are opposite the order is
                                // swapped so the interval is still ascending. Example: this runs
                                // from (0,0) along +x over [0,10] and the other runs from (12,0)
                                // to (4,0). The swap gives [4,12], and the overlap found below is
                                // (4,0) to (10,0).
                                if (this.m_Dir.isEqualTo(pOtherCurve.direction(), tol))
                                {
                                    interval.set(this.paramOf(regionPoint2D, tol), this.paramOf(regionPoint2D2, tol));
                                }
                                else
                                {
                                    interval.set(this.paramOf(regionPoint2D2, tol), this.paramOf(regionPoint2D, tol));
                                }
                                RegionInterval interval2 = new RegionInterval();
                                // A common interval no longer than its tolerance, such as two
                                // segments meeting end to end, counts as touching and not as
                                // overlap.
                                if (this.m_Interval.intersectWith(interval, ref interval2) && interval2.length() > interval2.tolerance())
                                {
                                    overlapCurve = new RegionLineSeg(this.evalPoint(interval2.lowerBound()), this.evalPoint(interval2.upperBound()));
                                    return true;
                                }
                            }
                            // Leaving the switch reaches the final return false, so a segment with
                            // no overlap long enough yields false with overlapCurve still null.
                            break;
                        }
                    // A colinear ray covers the part of this segment that lies on the ray's side of
                    // its origin.
                    case RegionEntity.Type.kRay:
                        {
                            RegionPoint2D rayOrigin = new RegionPoint2D();
                            pOtherCurve.hasStartPoint(ref rayOrigin);
                            double originParam = this.paramOf(rayOrigin, tol);
                            double lower = this.m_Interval.lowerBound();
                            double upper = this.m_Interval.upperBound();
                            // When the ray points the same way it covers parameters from its
                            // origin upward, so the lower bound is raised. When it points the
                            // other way it covers parameters down to its origin, so the upper
                            // bound is lowered. Example: this is [0,10] and the origin maps to 3;
                            // the result is [3,10] in the first case and [0,3] in the second.
                            if (this.m_Dir.isEqualTo(pOtherCurve.direction(), tol))
                            {
                                lower = Math.Max(lower, originParam);
                            }
                            else
                            {
                                upper = Math.Min(upper, originParam);
                            }
                            // The same length test as for segments, here against this segment's
                            // own interval tolerance, drops a ray that only touches an end.
                            if (upper - lower > this.m_Interval.tolerance())
                            {
                                overlapCurve = new RegionLineSeg(this.evalPoint(lower), this.evalPoint(upper));
                                return true;
                            }
                            return false;
                        }

                    // Colinear curves of any other type give no overlap here.
                    default:
                        {
                            return false;
                        }
                }

                return false;
            }
            return false;
        }


        /// <summary>
        /// Reports the overlap as a parameter range on each curve rather than as a new entity:
        /// overlapDomain1 belongs to this segment and overlapDomain2 to the other curve.
        /// </summary>
        public override bool isOverlapWith(RegionCurve curve, ref RegionInterval overlapDomain1, ref RegionInterval overlapDomain2, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            RegionBoundBlock regionBoundBlock1 = this.orthoBoundBlock();
            RegionBoundBlock regionBoundBlock2 = curve.orthoBoundBlock();
            if (regionBoundBlock1.isDisjoint(regionBoundBlock2, tol))
            {
                return false;
            }
            // The segment-to-segment case is handled here. Equal types together with the cast
            // check below mean the other curve really is a RegionLineSeg.
            if (this.type() == curve.type())
            {
                RegionLineSeg regionLineSeg = curve as RegionLineSeg;
                if (regionLineSeg == null)
                {
                    throw new InvalidCastException();
                }
                else
                {
                    RegionPoint2D regionPoint2D = this.startPoint();
                    RegionPoint2D regionPoint2D2 = this.endPoint();
                    RegionPoint2D regionPoint2D3 = regionLineSeg.startPoint();
                    RegionPoint2D regionPoint2D4 = regionLineSeg.endPoint();
                    // Matching endpoints in either order mean the two segments cover the same
                    // points. Each domain is then that curve's whole interval, with no projection
                    // needed.
                    if (regionPoint2D.isEqualTo(regionPoint2D3, tol) && regionPoint2D2.isEqualTo(regionPoint2D4, tol) || regionPoint2D.isEqualTo(regionPoint2D4, tol) && regionPoint2D2.isEqualTo(regionPoint2D3, tol))
                    {
                        this.getInterval(ref overlapDomain1, false);
                        regionLineSeg.getInterval(ref overlapDomain2, false);
                        return true;
                    }
                    else
                    {
                        // An unbounded line through this segment is used to test whether the other
                        // segment lies on the same carrier. The other segment's endpoints are also
                        // read as parameters along this line.
                        RegionLine regionLine = new RegionLine(this.pointOnLine(), this.direction());
                        double param3 = 0.0;
                        double param4 = 0.0;
                        // Both endpoints must lie on the line within tolerance; a segment that
                        // only crosses the line fails here and reports no overlap.
                        if (regionLine.isOn(regionPoint2D3, ref param3, tol) && regionLine.isOn(regionPoint2D4, ref param4, tol))
                        {
                            this.getInterval(ref overlapDomain1, false);
                            if (param3 < param4)
                            {
                                overlapDomain2.set(param3, param4);
                            }
                            else
                            {
                                overlapDomain2.set(param4, param3);
                            }
                            RegionInterval regionInterval = new RegionInterval();
                            // The intersection is taken between this segment's interval and the
                            // ordered line parameters of the other segment's endpoints. A failed
                            // intersection means the colinear segments are disjoint along the
                            // line.
                            if (overlapDomain1.intersectWith(overlapDomain2, ref regionInterval))
                            {
                                // The overlap's line parameters are turned back into points and
                                // then into the other curve's own parameters, so the second domain
                                // is expressed in that curve's parameter space.
                                overlapDomain1.set(regionInterval.lowerBound(), regionInterval.upperBound());
                                regionPoint2D3 = regionLine.evalPoint(regionInterval.lowerBound());
                                regionPoint2D4 = regionLine.evalPoint(regionInterval.upperBound());
                                param3 = curve.paramOf(regionPoint2D3, tol);
                                param4 = curve.paramOf(regionPoint2D4, tol);
                                if (param3 < param4)
                                {
                                    overlapDomain2.set(param3, param4);
                                }
                                else
                                {
                                    overlapDomain2.set(param4, param3);
                                }
                                return true;
                            }
                            return false;
                        }
                        return false;
                    }
                }
            }
            // For the remaining curve types the other curve does the work. The domains are passed
            // in swapped order so that each one still ends up describing its own curve.
            if (curve.type() == RegionEntity.Type.kLine)
            {
                RegionLine regionLine2 = curve as RegionLine;
                if (curve as RegionLine == null)
                {
                    throw new InvalidCastException();
                }
                return regionLine2.isOverlapWith(this, ref overlapDomain2, ref overlapDomain1, tol);
            }
            else if (curve.type() == RegionEntity.Type.kRay)
            {
                RegionRay regionRay = curve as RegionRay;
                if (curve as RegionRay == null)
                {
                    throw new InvalidCastException();
                }
                return regionRay.isOverlapWith(this, ref overlapDomain2, ref overlapDomain1, tol);
            }
            else if (curve.type() == RegionEntity.Type.kPolyline)
            {
                RegionPolyline regionPolyline = curve as RegionPolyline;
                if (curve as RegionPolyline == null)
                {
                    throw new InvalidCastException();
                }
                return regionPolyline.isOverlapWith(this, ref overlapDomain2, ref overlapDomain1, tol);
            }
            else
            {
                if (curve.type() == RegionEntity.Type.kCompositeCurve)
                {
                    RegionCompositeCurve regionCompositeCurve = curve as RegionCompositeCurve;
                    if (curve as RegionCompositeCurve == null)
                    {
                        throw new InvalidCastException();
                    }
                    return regionCompositeCurve.isOverlapWith(this, ref overlapDomain2, ref overlapDomain1, tol);
                }
                // Curve types not listed above, such as arcs, are never reported as overlapping a
                // segment.
                return false;
            }
        }

        /// <summary>
        /// True only when the other curve covers exactly the same stretch, that is, the same object
        /// or a linear entity with the same two endpoints in either order. Partial overlap does not
        /// count.
        /// </summary>
        public override bool isFullOverlapWith(RegionCurve curve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            // Comparing references lets a segment match itself without any tolerance checks.
            if ((object)this == (object)curve)
            {
                return true;
            }
            else if (!(curve.isKindOf(RegionEntity.Type.kLinearEnt)))
            {
                return false;
            }
            else
            {
                RegionPoint2D regionPoint2D = new RegionPoint2D();
                RegionPoint2D regionPoint2D2 = new RegionPoint2D();
                RegionPoint2D regionPoint2D3 = new RegionPoint2D();
                RegionPoint2D regionPoint2D4 = new RegionPoint2D();
                this.hasStartPoint(ref regionPoint2D);
                this.hasEndPoint(ref regionPoint2D2);
                curve.hasStartPoint(ref regionPoint2D3);
                curve.hasEndPoint(ref regionPoint2D4);
                if (regionPoint2D.isEqualTo(regionPoint2D3, tol) && regionPoint2D2.isEqualTo(regionPoint2D4, tol) || regionPoint2D.isEqualTo(regionPoint2D4, tol) && regionPoint2D2.isEqualTo(regionPoint2D3, tol))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Asks whether every point of this segment lies on the given curve. Only linear entities,
        /// polylines and composite curves can answer true.
        /// </summary>
        public override bool isFullyOverlappedBy(RegionCurve curve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            if (!curve.isKindOf(RegionEntity.Type.kLinearEnt) && curve.type() != RegionEntity.Type.kPolyline && curve.type() != RegionEntity.Type.kCompositeCurve)
            {
                return false;
            }
            else
            {
                // If the curve's axis-aligned extents do not contain this segment's extents within
                // the point tolerance, full coverage is impossible. This cheap check avoids the
                // projection work below.
                RegionExtents orthoExtents = curve.getOrthoExtents();
                RegionExtents orthoExtents2 = this.getOrthoExtents();
                if (!orthoExtents.contains(orthoExtents2, tol.equalPoint()))
                {
                    return false;
                }
                else
                {
                    // Any exception raised inside this block, including the cast and null errors
                    // thrown on purpose, reaches the caller as an InvalidOperationException, so
                    // the original exception type is not visible there.
                    try
                    {
                        RegionPoint2D regionPoint2D = this.startPoint();
                        RegionPoint2D regionPoint2D2 = this.endPoint();
                        if (curve.isKindOf(RegionEntity.Type.kLinearEnt))
                        {
                            RegionLinearEnt regionLinearEnt = curve as RegionLinearEnt;
                            if (regionLinearEnt == null)
                            {
                                throw new InvalidCastException();
                            }
                            else if (!this.isColinearTo(regionLinearEnt, tol))
                            {
                                return false;
                            }
                            else
                            {
                                RegionInterval interval = new RegionInterval();
                                regionLinearEnt.getInterval(ref interval, false);
                                // After the colinearity check, coverage comes down to both
                                // endpoints mapping to parameters inside the other curve's
                                // interval. Since both shapes are straight, everything between the
                                // endpoints is then covered too.
                                double param = regionLinearEnt.paramOf(regionPoint2D, tol);
                                if (!interval.contains(param))
                                {
                                    return false;
                                }
                                param = regionLinearEnt.paramOf(regionPoint2D2, tol);
                                if (!interval.contains(param))
                                {
                                    return false;
                                }
                                return true;
                            }
                        }
                        else if (curve.type() == RegionEntity.Type.kPolyline)
                        {
                            RegionPolyline regionPolyline = curve as RegionPolyline;
                            if (regionPolyline == null)
                            {
                                throw new InvalidCastException();
                            }
                            else
                            {
                                RegionLineSeg regionLineSeg = null;
                                // Coverage is tested one polyline segment at a time, so this
                                // segment must lie entirely within a single piece. Example: with a
                                // polyline (0,0)-(5,0)-(10,0), the segment (2,0)-(8,0) spans the
                                // vertex and gives false.
                                for (int i = 0; i < regionPolyline.numSegments(); i++)
                                {
                                    regionLineSeg = regionPolyline.getSegment(i);
                                    if (regionLineSeg == null)
                                    {
                                        throw new NullReferenceException();
                                    }
                                    if (this.isFullyOverlappedBy(regionLineSeg, tol))
                                    {
                                        regionLineSeg = null;
                                        return true;
                                    }
                                    else
                                    {
                                        regionLineSeg = null;
                                    }
                                }
                                return false;
                            }
                        }
                        else
                        {
                            RegionCompositeCurve regionCompositeCurve = curve as RegionCompositeCurve;
                            if (curve as RegionCompositeCurve == null)
                            {
                                throw new InvalidCastException();
                            }
                            // Each member of the composite curve is checked with this same method,
                            // so nested polylines and composites are handled by recursion. As with
                            // polylines, a single member has to cover the whole segment.
                            CommonArray<object> commonArray = new CommonArray<object>();
                            regionCompositeCurve.getCurveList(ref commonArray);
                            RegionCurve regionCurve = null;
                            for (int j = 0; j < commonArray.Count(); j++)
                            {
                                regionCurve = (commonArray.ElementAt(j) as RegionCurve);
                                if (regionCurve == null)
                                {
                                    throw new InvalidCastException();
                                }
                                if (this.isFullyOverlappedBy(regionCurve, tol))
                                {
                                    regionCurve = null;
                                    return true;
                                }
                            }
                            return false;
                        }
                    }
                    catch
                    {
                        throw new InvalidOperationException();
                    }
                }
            }
        }

        /// <summary>
        /// A segment always has both ends, so both queries return true and fill the point from the
        /// interval bounds.
        /// </summary>
        public override bool hasStartPoint(ref RegionPoint2D ptStart)
        {
            ptStart = this.startPoint();
            return true;
        }

        public override bool hasEndPoint(ref RegionPoint2D ptEnd)
        {
            ptEnd = this.endPoint();
            return true;
        }

        /// <summary>
        /// Makes the segment run from point to point + vector, with the parameter equal to the
        /// distance from point. Example: point (1,1) and vector (3,4) give length 5, direction
        /// (0.6,0.8), interval [0,5] and end point (4,5).
        /// </summary>
        public void set(RegionPoint2D point, RegionVector2D vector)
        {
            double lenSqrd = vector.lengthSqrd();
            // The zero test is on the squared length with 1e-18, which means a length of about
            // 1e-9 or less. Such a vector gives an empty [0,0] interval and the identity vector as
            // direction, which avoids a division by a near-zero length.
            if (CommonTol.isZero(lenSqrd, 1e-18))
            {
                this.m_Interval.set(0.0, 0.0);
                this.m_Dir = RegionVector2D.kIdentity();
            }
            else
            {
                double len = Math.Sqrt(lenSqrd);
                this.m_Interval.set(0.0, len);
                this.m_Dir = vector / len;
            }
            this.m_Point = point;
            this.m_pOrthoExtents = null;
        }

        /// <summary>
        /// Unlike the vector overload, the interval is always [0, distance], even for nearly
        /// coincident points. Only the direction falls back to the identity vector when the
        /// distance is 1e-9 or less.
        /// </summary>
        public void set(RegionPoint2D point1, RegionPoint2D point2)
        {
            RegionVector2D regionVector2D = point2 - point1;
            double len = regionVector2D.length();
            this.m_Interval.set(0.0, len);
            this.m_Dir = ((len > 1e-09) ? (regionVector2D / len) : RegionVector2D.kIdentity());
            this.m_Point = point1;
            this.m_pOrthoExtents = null;
        }

        /// <summary>
        /// Builds the segment from point to the place where a line through point touches curve.
        /// param serves as the starting parameter for the search and receives the parameter of the
        /// touching point.
        /// </summary>
        public void set(RegionCurve curve, RegionPoint2D point, ref double param, ref bool bSuccess)
        {
            // The point on curve at the incoming param is passed to getTangentPoint and is then
            // replaced by its result.
            RegionPointOnCurve regionPointOnCurve = new RegionPointOnCurve(curve, param);
            if (curve.getTangentPoint(point, ref regionPointOnCurve, null))
            {
                param = regionPointOnCurve.parameter();
                this.set(point, regionPointOnCurve.point());
                bSuccess = true;
            }
            else
            {
                // On failure neither the segment nor param is changed, so callers must check
                // bSuccess before using either.
                bSuccess = false;
            }
        }

        /// <summary>
        /// Linear blend from start to end: 0 gives the start, 1 the end and 0.5 the midpoint.
        /// Values outside [0,1] extrapolate along the carrier. Example: on (0,0)-(8,4), 0.25 gives
        /// (2,1).
        /// </summary>
        public RegionPoint2D baryComb(double blendCoeff)
        {
            return new RegionPoint2D(this.startPoint() + blendCoeff * (this.endPoint() - this.startPoint()));
        }

        /// <summary>
        /// Only lengthens the segment. A distance of zero or less at either end is ignored, and
        /// when neither is positive the segment is left unchanged and false is returned.
        /// </summary>
        public override bool extend(double disToStart, double disFromEnd, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            if (disToStart > 0.0 || disFromEnd > 0.0)
            {
                double newStart = this.m_Interval.lowerBound();
                if (disToStart > 0.0)
                {
                    // The new lower bound is found by walking back disToStart from the current
                    // lower bound; the false argument selects the backward direction and the true
                    // argument below the forward one.
                    newStart = this.paramAtLength(this.m_Interval.lowerBound(), disToStart, false, tol.equalPoint());
                }
                double newEnd = this.m_Interval.upperBound();
                if (disFromEnd > 0.0)
                {
                    newEnd = this.paramAtLength(this.m_Interval.upperBound(), disFromEnd, true, tol.equalPoint());
                }
                this.m_Interval.set(newStart, newEnd);
                // The bounds changed, so the cached extents are dropped to be rebuilt on the next
                // getOrthoExtents call.
                this.m_pOrthoExtents = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Start and end come from the interval bounds, so after extend or setInterval they move
        /// even though m_Point stays fixed.
        /// </summary>
        public RegionPoint2D startPoint()
        {
            return this.evalPoint(this.m_Interval.lowerBound());
        }

        public RegionPoint2D midPoint()
        {
            return RegionPoint2D.middlePoint(this.startPoint(), this.endPoint());
        }

        public RegionPoint2D endPoint()
        {
            return this.evalPoint(this.m_Interval.upperBound());
        }

        /// <summary>
        /// Recomputed from the two end points on each call instead of being stored, so it follows
        /// any change to the interval or base point.
        /// </summary>
        public double length()
        {
            return this.startPoint().distanceTo(this.endPoint());
        }

        /// <summary>
        /// Fills line with the perpendicular bisector: it passes through the midpoint along the
        /// direction rotated 90 degrees counter-clockwise. For example, direction (1,0) gives
        /// (0,1).
        /// </summary>
        public void getBisector(ref RegionLine line) 
        {
            RegionVector2D vector = new RegionVector2D(-m_Dir.y, m_Dir.x);
            vector.normalize();
            line.set(this.midPoint(), vector);
        }

        /// <summary>
        /// Matches only segments with the same two endpoints in either order, within tol. Colinear
        /// segments that share just part of their length give false, and no bounding-block test is
        /// done first.
        /// </summary>
        public bool isOverlappingWith(RegionLineSeg line, CommonTol tol)        
        {
            RegionPoint2D ps = this.startPoint();
            RegionPoint2D pe = this.endPoint();
            RegionPoint2D ls = line.startPoint();
            RegionPoint2D le = line.endPoint();
            return (ps.isEqualTo(ls, tol) && pe.isEqualTo(le, tol)) || (ps.isEqualTo(le, tol) && pe.isEqualTo(ls, tol));
        }

        /// <summary>
        /// A new bound block is built from the end points on every call; unlike getOrthoExtents,
        /// nothing is cached here.
        /// </summary>
        public override RegionBoundBlock orthoBoundBlock()
        {
            RegionPoint2D lp = new RegionPoint2D();
            RegionPoint2D hp = new RegionPoint2D();
            this.getOrthoBoundPoints(ref lp, ref hp);
            return new RegionBoundBlock(lp, hp);
        }

        /// <summary>
        /// Writes the per-axis minimum into lp and the maximum into hp, so the pair is a valid box
        /// whichever way the segment runs. Equal coordinates take the second branch, which gives
        /// the same value to both.
        /// </summary>
        public void getOrthoBoundPoints(ref RegionPoint2D lp, ref RegionPoint2D hp)
        {
            RegionPoint2D startPoint = this.evalPoint(this.m_Interval.lowerBound());
            RegionPoint2D endPoint = this.evalPoint(this.m_Interval.upperBound());
            if (startPoint.x < endPoint.x)
            {
                lp.x = startPoint.x;
                hp.x = endPoint.x;
            }
            else
            {
                lp.x = endPoint.x;
                hp.x = startPoint.x;
            }
            if (startPoint.y < endPoint.y)
            {
                lp.y = startPoint.y;
                hp.y = endPoint.y;
                return;
            }
            lp.y = endPoint.y;
            hp.y = startPoint.y;
        }

        /// <summary>
        /// A freshly built entry is kept in m_pOrthoExtents and returned on later calls until one
        /// of the clearing methods sets the field back to null.
        /// </summary>
        public override RegionExtents getOrthoExtents()
        {
            // The extents are computed once and cached; set, extend, setInterval and transformBy
            // clear the cache, so a changed segment gets fresh extents.
            if (this.m_pOrthoExtents == null)
            {
                RegionPoint2D lp = new RegionPoint2D();
                RegionPoint2D hp = new RegionPoint2D();
                this.getOrthoBoundPoints(ref lp, ref hp);
                this.m_pOrthoExtents = new RegionExtents(lp, hp);
            }
            return this.m_pOrthoExtents;
        }

        /// <summary>
        /// Returns -1 for a parameter outside the interval and 1 for any parameter inside it, end
        /// points included as far as contains allows.
        /// </summary>
        public override int continuityAt(double param)
        {
            if (!this.m_Interval.contains(param))
            {
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// Replaces the parameter range, which moves the start and end points along the fixed
        /// carrier line.
        /// </summary>
        public override bool setInterval(RegionInterval interval)
        {
            // An interval equal to the current one returns true at once, without clearing the
            // extents cache.
            if (this.m_Interval == interval)
            {
                return true;
            }
            // A reversed interval, with its lower bound above its upper bound, is rejected with an
            // exception rather than being swapped.
            if (!(interval.lowerBound() <= interval.upperBound()))
            {
                throw new InvalidOperationException();
            }
            // A new RegionInterval built from the argument is stored instead of the argument
            // itself, and the extents cache is cleared for the new bounds.
            this.m_Interval = new RegionInterval(interval);
            this.m_pOrthoExtents = null;
            // The result reports whether the new interval is bounded, not whether the assignment
            // took place.
            return interval.isBounded();
        }
    }
}
