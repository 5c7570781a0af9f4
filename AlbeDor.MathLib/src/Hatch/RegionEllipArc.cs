/*
 * Models a plane elliptical arc as a center, two unit axis directions with their radii, and the
 * parameter interval m_Interval inherited from RegionCurve, with points given by center + a·cos
 * t·major + b·sin t·minor. Most queries (isOn, isInside, normal and closest points, line
 * intersection) map the input into the ellipse's local frame with an inverted RegionMatrix2D built
 * from center and axes, solve there, and return a parameter. isInBound and pullInDomain move
 * parameters by whole turns so that values a period away can still match the interval, and
 * normalizeIntervalIfRequired keeps the stored interval ordered. orthoBoundBlock caches the box
 * for the arc's own interval in m_pOrthoExtents, which setInterval(RegionInterval) clears.
 * Sampling, length and paramAtLength all size their steps with maxArcStepAngle.
 */
using System;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.MathLib.Hatch {
    /// <summary>
    /// Elliptical arc whose parameter t is an angle in radians measured in the ellipse's own axis
    /// frame, not the polar angle of the point. Angles in m_Interval may exceed 2π, so the natural
    /// domain [0, 2π] and the stored interval can differ by whole turns.
    /// </summary>
    internal class RegionEllipArc : RegionCurve {
        /// <summary>
        /// Together the defaults describe a unit circle at a default-constructed point, with axes
        /// RegionVector2D.kXAxis() and kYAxis().
        /// </summary>
        private RegionPoint2D m_Center = new RegionPoint2D();

        /// <summary>
        /// Kept as a unit direction: constructors, setAxes, set and SelfCopyOperator all store
        /// majorAxis.normal(), so radii alone carry the size.
        /// </summary>
        private RegionVector2D m_MajorAxis = RegionVector2D.kXAxis();

        private RegionVector2D m_MinorAxis = RegionVector2D.kYAxis();

        /// <summary>
        /// Nothing in the setters keeps this larger than m_MinorRadius; only transformBy swaps the
        /// two when the minor one comes out longer.
        /// </summary>
        private double m_MajorRadius = 1;

        private double m_MinorRadius = 1;

        public RegionEllipArc() {
            setInterval();
        }

        /// <summary>
        /// Delegates to SelfCopyOperator, so the new arc gets its own center point and interval
        /// object rather than sharing the source's.
        /// </summary>
        public RegionEllipArc(RegionEllipArc source) {
            SelfCopyOperator(source);
        }

        /// <summary>
        /// Converts a circular arc through set(RegionCircArc): both radii become the circle radius
        /// and the interval becomes the arc's start and end angles.
        /// </summary>
        public RegionEllipArc(RegionCircArc sourceCircArc) {
            set(sourceCircArc);
        }

        /// <summary>
        /// Full ellipse: the axis arguments are normalized, so only their directions matter, and
        /// the interval comes from the parameterless setInterval.
        /// </summary>
        public RegionEllipArc(RegionPoint2D center, RegionVector2D majorAxis, RegionVector2D minorAxis, double majorRadius,
            double minorRadius) {
            m_Center = new RegionPoint2D(center);
            m_MajorAxis = majorAxis.normal();
            m_MinorAxis = minorAxis.normal();
            m_MajorRadius = majorRadius;
            m_MinorRadius = minorRadius;
            setInterval();
        }

        /// <summary>
        /// Same as the full-ellipse constructor, but the angles pass through setAngles, so a
        /// reversed or out-of-range pair is normalized; for example (5, 1) becomes (5, 1 + 2π).
        /// </summary>
        public RegionEllipArc(RegionPoint2D center, RegionVector2D majorAxis, RegionVector2D minorAxis, double majorRadius,
            double minorRadius, double startAngle, double endAngle) {
            m_Center = new RegionPoint2D(center);
            m_MajorAxis = majorAxis.normal();
            m_MinorAxis = minorAxis.normal();
            m_MajorRadius = majorRadius;
            m_MinorRadius = minorRadius;
            setAngles(startAngle, endAngle);
        }

        /// <summary>
        /// Builds an ellipse from five points; the interval is set first, then center, radii and
        /// axes are derived. It throws ArgumentException when the resulting conic has a zero
        /// discriminant or is not a real ellipse.
        /// </summary>
        public RegionEllipArc(RegionPoint2D point1, RegionPoint2D point2, RegionPoint2D point3, RegionPoint2D point4,
            RegionPoint2D point5) {
            setInterval();
            double xx1 = point1.x * point1.x;
            double xy1 = point1.x * point1.y;
            double yy1 = point1.y * point1.y;
            double xx2 = point2.x * point2.x;
            double xy2 = point2.x * point2.y;
            double yy2 = point2.y * point2.y;
            double xx3 = point3.x * point3.x;
            double xy3 = point3.x * point3.y;
            double yy3 = point3.y * point3.y;
            double xx4 = point4.x * point4.x;
            double xy4 = point4.x * point4.y;
            double yy4 = point4.y * point4.y;
            double xx5 = point5.x * point5.x;
            double xy5 = point5.x * point5.y;
            double yy5 = point5.y * point5.y;
            // From here on the six values are treated as coefficients A, B, C, D, E, F of the
            // conic A·x² + B·xy + C·y² + D·x + E·y + F = 0.
            double coefXX = xy1 * yy2 * point3.x * point4.y - point2.y * point3.x * yy4 * xy5;
            double coefXY = yy2 * point2.x * point3.y * xx5 - point3.y * point4.x * yy5 * xx1;
            double coefYY = point1.x * point2.y * xx4 * xy5 - point4.y * point5.x * xy1 * xx2;
            double coefX = point1.y * xx3 * xy4 * point5.y - point5.y * yy1 * xy2 * xx3;
            double coefY = xx2 * xy3 * yy4 * point5.x - point1.x * yy2 * xy3 * xx4;
            double coefConst = xx1 * xy2 * yy3 * point4.x * point5.y - point1.y * point2.x * yy3 * xy4 * xx5;
            // B² − 4AC is zero for a parabola-like conic with no center, so the center formula
            // below would divide by zero.
            double discriminant = coefXY * coefXY - 4.0 * coefXX * coefYY;
            if (CommonTol.isZero(discriminant)) {
                throw new ArgumentException();
            }

            // The center is where both partial derivatives of the conic vanish, 2Ax + By + D = 0
            // and Bx + 2Cy + E = 0; solving that 2×2 system gives these quotients over B² − 4AC.
            m_Center.x = (2.0 * coefYY * coefX - coefXY * coefY) / discriminant;
            m_Center.y = (2.0 * coefXX * coefY - coefXY * coefX) / discriminant;
            // Half of atan2(B, A − C) is the rotation that removes the xy term. For example, A = C
            // with B > 0 gives atan2(B, 0) = π/2, so rotation = π/4.
            double rotation = Math.Atan2(coefXY, coefXX - coefYY) / 2.0;
            double cosRot = Math.Cos(rotation);
            double sinRot = Math.Sin(rotation);
            // These are the x'² and y'² coefficients after rotating the axes by that angle, with
            // the xy term now zero.
            double rotatedXX = coefXX * cosRot * cosRot + coefXY * sinRot * cosRot + coefYY * sinRot * sinRot;
            double rotatedYY = coefXX * sinRot * sinRot - coefXY * cosRot * sinRot + coefYY * cosRot * cosRot;
            // Expanding the three products gives −(A·xc² + B·xc·yc + C·yc² + D·xc + E·yc + F), the
            // negated conic value at the center, which is the right-hand side of the centered,
            // rotated equation.
            double rhs =
                -(m_Center.x * (2.0 * coefXX * m_Center.x + coefXY * m_Center.y + coefX) +
                 m_Center.y * (coefXY * m_Center.x + 2.0 * coefYY * m_Center.y + coefY) +
                 (coefX * m_Center.x + coefY * m_Center.y + 2.0 * coefConst)) / 2.0;
            // A real ellipse needs both rotated coefficients and the right-hand side to be
            // positive; a hyperbola, an imaginary conic or a single point lands here.
            if (rotatedXX <= 0.0 || rotatedYY <= 0.0 || rhs <= 0.0) {
                throw new ArgumentException();
            }

            // From x'²·rotatedXX + y'²·rotatedYY = rhs, each semi-axis is sqrt(rhs / coefficient).
            // The radius along the rotated x direction is stored as major whichever is larger.
            m_MajorRadius = Math.Sqrt(rhs / rotatedXX);
            m_MinorRadius = Math.Sqrt(rhs / rotatedYY);
            // The axes follow the same rotation: the x axis turned by rotation becomes the major
            // axis, and its perpendicular becomes the minor axis.
            m_MajorAxis = RegionVector2D.kXAxis();
            m_MajorAxis.rotateBy(rotation);
            m_MajorAxis.normalize();
            m_MinorAxis = m_MajorAxis.perpVector();
        }

        /// <summary>
        /// Returns at once on self-assignment, so copying an arc onto itself changes nothing.
        /// Otherwise it copies the base part first, then center, normalized axes, radii and a fresh
        /// interval object.
        /// </summary>
        public void SelfCopyOperator(RegionEllipArc source) {
            if (source == this) {
                return;
            }

            base.SelfCopyOperator(source);
            m_Center = new RegionPoint2D(source.center());
            m_MajorAxis = source.majorAxis().normal();
            m_MinorAxis = source.minorAxis().normal();
            m_MajorRadius = source.majorRadius();
            m_MinorRadius = source.minorRadius();
            m_Interval = new RegionInterval(source.m_Interval);
        }

        /// <summary>
        /// Same copy as SelfCopyOperator, returning this so that calls can be chained.
        /// </summary>
        public RegionEllipArc CopyOperator(RegionEllipArc source) {
            SelfCopyOperator(source);
            return this;
        }

        // Solves the equation A*cos(x) + B*sin(x) + C = 0
        private static bool icrbSolveTrigEquation(double a, double b, double c, ref int numOfRoots, ref double root1,
            ref double root2) {
            // Rewrites A·cos x + B·sin x as R·cos(x − φ) with R = hypot(A, B) and φ = atan2(B, A),
            // so the roots are φ ± arccos(−C / R). For example, A = 0, B = 1, C = 0 gives φ = π/2
            // and arccos(0) = π/2, so the roots are 0 and π. With R zero it returns false and
            // reports no roots.
            numOfRoots = 0;
            double num = AlbeDor.Compatibility.FrameworkCompatibility.Hypot(a, b);
            if (CommonTol.isZero(num)) {
                return false;
            }

            root1 = Math.Atan2(b, a); // root1 belongs to -pi...pi
            num = -c / num;
            // Outside the slightly widened range [−1, 1] no angle satisfies the equation; this
            // returns true with numOfRoots 0, so callers must check the count as well as the
            // result.
            if (Math.Abs(num) > 1.000000001) {
                return true; // no roots
            }

            numOfRoots = 1;
            // Near +1 or −1 the two roots merge into one: φ itself for +1, or φ + π for −1.
            if (num > 0.999999999) {
                return true;
            }

            if (num < -0.999999999) {
                root1 = root1 + Math.PI;
                return true;
            }

            numOfRoots = 2;
            // The roots returned are not wrapped, so they may lie outside [−π, π] or [0, 2π];
            // callers range-check them with isInBound.
            num = RegionUtil.icrbArcCos(num); // in radians
            root2 = root1 + num;
            root1 = root1 - num;

            return true;
        }

        /// <summary>
        /// Reports kEllipArc and whatever the base class accepts, so an ellipse arc also passes the
        /// RegionCurve-level kind checks.
        /// </summary>
        public override bool isKindOf(RegionEntity.Type entityType) {
            return entityType == RegionEntity.Type.kEllipArc || base.isKindOf(entityType);
        }

        public override RegionEntity.Type type() {
            return RegionEntity.Type.kEllipArc;
        }

        public override RegionEntity Copy() {
            return new RegionEllipArc(this);
        }

        /// <summary>
        /// Only another RegionEllipArc can be copied in; any other entity type throws
        /// InvalidCastException.
        /// </summary>
        public override void CopyFrom(RegionEntity pEntity) {
            RegionEllipArc regionEllipArc = pEntity as RegionEllipArc;
            if (regionEllipArc == null) {
                throw new InvalidCastException();
            }

            SelfCopyOperator(regionEllipArc);
        }

        /// <summary>
        /// Any real change replaces the interval with a copy, clears the cached ortho extents so
        /// that orthoBoundBlock recomputes them, and normalizes the bounds.
        /// </summary>
        public override bool setInterval(RegionInterval interval) {
            if (m_Interval == interval) {
                return true;
            }

            // A new interval must have positive length beyond its own tolerance; this is only
            // checked by miniAssert.
            RegionUtil.miniAssert(interval.upperBound() > interval.lowerBound() + interval.tolerance());
            m_Interval = new RegionInterval(interval);
            m_pOrthoExtents = null;
            normalizeIntervalIfRequired();
            return true;
        }

        /// <summary>
        /// The natural domain is one turn, [0, 2π], even though the stored interval may lie beyond
        /// it.
        /// </summary>
        public override void getNaturalDomain(ref RegionInterval interval) {
            interval.set(0.0, 2.0 * Math.PI);
        }

        /// <summary>
        /// Axis-aligned bounding box of the part of the ellipse over the given interval. The result
        /// for the arc's own interval is cached in m_pOrthoExtents and reused while it is valid.
        /// </summary>
        public override RegionBoundBlock orthoBoundBlock(RegionInterval interval) {
            // With both radii zero the curve collapses to its center, so the box is a single
            // point.
            if (CommonTol.isZero(m_MajorRadius)
                && CommonTol.isZero(m_MinorRadius)) {
                return new RegionBoundBlock(m_Center, m_Center);
            }

            if (m_pOrthoExtents != null && m_pOrthoExtents.isValid() && interval == m_Interval) {
                return new RegionBoundBlock(m_pOrthoExtents.minPoint(), m_pOrthoExtents.maxPoint());
            }

            bool overlaps = true;
            RegionInterval regionInterval = new RegionInterval(interval);

            //If requested interval is different from entity' interval,
            //pull specified interval inside entity' interval.
            //If PullInDomain was failed then use direct interval intersection
            if (regionInterval != m_Interval && !CommonTol.EqualDouble(m_Interval.length(), 2.0 * Math.PI, m_Interval.tolerance())) {
                regionInterval = pullInDomain(regionInterval, m_Interval);
                // When the two intervals do not overlap, no points are added and the returned
                // block is built from empty extents.
                overlaps = regionInterval.intersectWith(m_Interval, ref regionInterval);
            }

            RegionExtents regionExtents = new RegionExtents();
            if (overlaps) {
                RegionVector2D scaledMajor = m_MajorRadius * m_MajorAxis;
                RegionVector2D scaledMinor = m_MinorRadius * m_MinorAxis;
                // For a full turn, x(t) = cx + Mx·cos t + Nx·sin t has amplitude sqrt(Mx² + Nx²),
                // using the scaled axes. For example, an axis-aligned ellipse with radii 3 and 2
                // gives half-widths 3 and 2.
                if (CommonTol.EqualDouble(regionInterval.length(), 2.0 * Math.PI, 1e-10)) {
                    double xBulge = Math.Sqrt(scaledMajor.x * scaledMajor.x + scaledMinor.x * scaledMinor.x);
                    double yBulge = Math.Sqrt(scaledMajor.y * scaledMajor.y + scaledMinor.y * scaledMinor.y);
                    double minx = m_Center.x - xBulge;
                    double maxx = m_Center.x + xBulge;
                    double miny = m_Center.y - yBulge;
                    double maxy = m_Center.y + yBulge;
                    regionExtents.set(new RegionPoint2D(minx, miny), new RegionPoint2D(maxx, maxy));
                }
                else {
                    // A negative lower bound is moved forward one turn, so the extreme angles
                    // found below, which lie in (−π/2, 3π/2], can fall inside it.
                    if (regionInterval.lowerBound() < -regionInterval.tolerance()) {
                        regionInterval.set(regionInterval.lowerBound() + 2.0 * Math.PI, regionInterval.upperBound() + 2.0 * Math.PI);
                    }

                    RegionPoint2D extremePoint;
                    bool includeEnds = false;
                    // x'(t) = −Mx·sin t + Nx·cos t vanishes where tan t = Nx / Mx, and the
                    // opposite extreme lies π further on. For example, Mx = 3, Nx = 0 gives t = 0
                    // and π, the two ends of the major axis. When Mx is zero, the extreme is taken
                    // at π/2.
                    double extremeAngle = ((!CommonTol.isZero(scaledMajor.x, 1e-10)) ? Math.Atan(scaledMinor.x / scaledMajor.x) : (Math.PI / 2.0));
                    if (regionInterval.contains(pullInDomain(extremeAngle, regionInterval))) {
                        extremePoint = evalPoint(extremeAngle);
                        regionExtents.extend(extremePoint);
                    }
                    else {
                        includeEnds = true;
                    }

                    extremeAngle += Math.PI;
                    if (regionInterval.contains(pullInDomain(extremeAngle, regionInterval))) {
                        extremePoint = evalPoint(extremeAngle);
                        regionExtents.extend(extremePoint);
                    }
                    else {
                        includeEnds = true;
                    }

                    // Same construction for y: y'(t) = 0 where tan t = Ny / My, again with its
                    // partner π later.
                    extremeAngle = ((!CommonTol.isZero(scaledMajor.y, 1e-10)) ? Math.Atan(scaledMinor.y / scaledMajor.y) : (Math.PI / 2.0));
                    if (regionInterval.contains(pullInDomain(extremeAngle, regionInterval))) {
                        extremePoint = evalPoint(extremeAngle);
                        regionExtents.extend(extremePoint);
                    }
                    else {
                        includeEnds = true;
                    }

                    extremeAngle += Math.PI;
                    if (regionInterval.contains(pullInDomain(extremeAngle, regionInterval))) {
                        extremePoint = evalPoint(extremeAngle);
                        regionExtents.extend(extremePoint);
                    }
                    else {
                        includeEnds = true;
                    }

                    // If any of the four extremes lies outside the interval, the arc's ends can
                    // form the box edge on that side, so both end points are added.
                    if (includeEnds) {
                        RegionPoint2D lowerPoint = evalPoint(regionInterval.lowerBound());
                        regionExtents.extend(lowerPoint);
                        RegionPoint2D upperPoint = evalPoint(regionInterval.upperBound());
                        regionExtents.extend(upperPoint);
                    }
                }

                // Only a result for the arc's own interval is cached, so a query on a sub-interval
                // never overwrites the full-arc box.
                if (interval == m_Interval) {
                    if (m_pOrthoExtents == null) {
                        m_pOrthoExtents = new RegionExtents(regionExtents);
                    }
                    else {
                        m_pOrthoExtents = regionExtents;
                    }
                }
            }

            return new RegionBoundBlock(regionExtents);
        }

        /// <summary>
        /// Both outputs start null and stay null when param falls outside the arc. A split at the
        /// start returns a copy only in pCurve2, and a split at the end returns a copy only in
        /// pCurve1; otherwise the arc becomes [start, param] and [param, end].
        /// </summary>
        public override void getSplitCurves(double param, ref RegionCurve pCurve1, ref RegionCurve pCurve2) {
            pCurve2 = null;
            pCurve1 = null;
            RegionInterval regionInterval = new RegionInterval();
            getInterval(ref regionInterval);
            // Moves param by whole turns toward m_Interval first, so a value a period away from
            // the interval can still split it.
            param = pullInDomain(param, null);
            if (regionInterval.contains(param)) {
                if (CommonTol.EqualDouble(startAng(), param)) {
                    pCurve2 = Copy() as RegionCurve;
                }
                else if (CommonTol.EqualDouble(endAng(), param)) {
                    pCurve1 = Copy() as RegionCurve;
                }
                else {
                    pCurve1 = new RegionEllipArc(m_Center, m_MajorAxis, m_MinorAxis, m_MajorRadius, m_MinorRadius, startAng(),
                        param);
                    pCurve2 = new RegionEllipArc(m_Center, m_MajorAxis, m_MinorAxis, m_MajorRadius, m_MinorRadius, param,
                        endAng());
                }
            }
        }

        /// <summary>
        /// Only an interval longer than one turn overlaps itself. It appends two pairs of
        /// parameters that hit the same points: for [0, 2π + 1] it appends 0, 1, 2π and 2π + 1,
        /// meaning 0 pairs with 2π and 1 pairs with 2π + 1.
        /// </summary>
        public override bool getSelfIntersections(ref CommonArray<double> paramArray, CommonTol tol = null) {
            if (tol == null) {
                tol = CommonTol.GTol;
            }

            if (m_Interval.length() > 2.0 * Math.PI + tol.equalReal()) {
                paramArray.append(m_Interval.lowerBound());
                paramArray.append(m_Interval.upperBound() - 2.0 * Math.PI);
                paramArray.append(m_Interval.lowerBound() + 2.0 * Math.PI);
                paramArray.append(m_Interval.upperBound());
                return true;
            }

            return false;
        }

        /// <summary>
        /// An ellipse arc is not broken further: one copy, trimmed to pInterval when given, is
        /// appended with a count of 1.
        /// </summary>
        public override bool explode(ref CommonArray<object> explodedCurves, ref CommonArray<int> newExplodedCurves,
            RegionInterval pInterval = null) {
            RegionEllipArc regionEllipArc = Copy() as RegionEllipArc;
            if (regionEllipArc == null) {
                throw new InvalidCastException();
            }

            if (pInterval != null) {
                regionEllipArc.setInterval(pInterval);
            }

            explodedCurves.append(regionEllipArc);
            newExplodedCurves.append(1);
            return true;
        }

        /// <summary>
        /// Closed arcs and non-positive distances are left unchanged and return false. The start
        /// moves backward and the end forward along the curve by the given lengths through
        /// paramAtLength.
        /// </summary>
        public override bool extend(double disToStart, double disFromEnd, CommonTol tol = null) {
            if (tol == null) {
                tol = CommonTol.GTol;
            }

            if (!isClosed() && (disToStart > 0.0 || disFromEnd > 0.0)) {
                double lowerBound = m_Interval.lowerBound();
                double upperBound = m_Interval.upperBound();
                m_Interval.set(0.0, 2.0 * Math.PI);
                if (disToStart > 0.0) {
                    lowerBound = paramAtLength(lowerBound, disToStart, false, tol.equalPoint());
                }

                if (disFromEnd > 0.0) {
                    upperBound = paramAtLength(upperBound, disFromEnd, true, tol.equalPoint());
                }

                // If the two extensions together pass a full turn, the arc becomes the whole
                // ellipse [0, 2π] instead of overlapping itself.
                if (upperBound - lowerBound > 2.0 * Math.PI) {
                    lowerBound = 0.0;
                    upperBound = 2.0 * Math.PI;
                }

                m_Interval.set(lowerBound, upperBound);
                return true;
            }

            return false;
        }

        /// <summary>
        /// approxPoint must already refer to a curve, or this throws; when a pInterval is given it
        /// must pass isInBound. The parameter written back is the global closest parameter, clamped
        /// into pInterval when needed.
        /// </summary>
        public override void getLocalClosestPoint(RegionPoint2D point, ref RegionPointOnCurve approxPoint,
            RegionInterval pInterval = null, CommonTol tol = null) {
            if (tol == null) {
                tol = CommonTol.GTol;
            }

            if (approxPoint.curve() == null) {
                throw new NullReferenceException();
            }

            if (pInterval != null && !isInBound(pInterval)) {
                throw new ArgumentException();
            }

            // getClosestPointTo already limits the answer to the arc's own interval; pInterval is
            // applied afterward.
            double param = getClosestPointTo(point, tol);
            if (pInterval != null) {
                param = pullInDomain(param, pInterval);
                if (!pInterval.contains(param)) {
                    RegionPoint2D closestPoint = evalPoint(param);
                    RegionPoint2D lowerPoint = evalPoint(pInterval.lowerBound());
                    RegionPoint2D upperPoint = evalPoint(pInterval.upperBound());
                    // A closest parameter outside pInterval is replaced by whichever bound of
                    // pInterval evaluates nearer to that point.
                    param = ((lowerPoint.distanceTo(closestPoint) < upperPoint.distanceTo(closestPoint))
                        ? pInterval.lowerBound()
                        : pInterval.upperBound());
                }
            }

            approxPoint.setParameter(param);
        }

        /// <summary>
        /// Maps t to π − t and negates the major axis, which leaves every point in place: cos(π −
        /// t)·(−M) = cos t·M and sin(π − t) = sin t. For example, [0, π/2] becomes [π/2, π],
        /// traversed the other way.
        /// </summary>
        public override void reverseParam() {
            m_Interval.set(Math.PI - m_Interval.upperBound(), Math.PI - m_Interval.lowerBound());
            m_MajorAxis = -m_MajorAxis;
        }

        /// <summary>
        /// Transforms the center and the two axis end points, then rebuilds radii and unit axes
        /// from the images, so non-uniform scales and shears are taken into account.
        /// </summary>
        public override void transformBy(RegionMatrix2D matrix) {
            RegionPoint2D majorEnd = m_Center + m_MajorAxis.normalize() * m_MajorRadius;
            RegionPoint2D minorEnd = m_Center + m_MinorAxis.normalize() * m_MinorRadius;
            m_Center.transformBy(matrix);
            majorEnd.transformBy(matrix);
            minorEnd.transformBy(matrix);
            RegionVector2D majorVec = majorEnd - m_Center;
            RegionVector2D minorVec = minorEnd - m_Center;
            m_MajorRadius = majorVec.length();
            m_MinorRadius = minorVec.length();
            m_MajorAxis = majorVec.normal();
            m_MinorAxis = minorVec.normal();
            // Keeps the major radius the larger one after the transform, and shifts the interval
            // as the comment below explains.
            if (m_MinorRadius > m_MajorRadius + 1e-09) {
                RegionUtil.SWAP(ref m_MajorAxis, ref m_MinorAxis);
                RegionUtil.SWAP(ref m_MajorRadius, ref m_MinorRadius);
                m_MinorAxis = -1.0 * m_MinorAxis;
                // The new major axis is the old minor one, a quarter turn on, so every point's
                // parameter moves back by pi/2. Both bounds move, and forward again by a turn if
                // the start turns negative.
                m_Interval.set(m_Interval.lowerBound() - CommonTol.OdaPI2, m_Interval.upperBound() - CommonTol.OdaPI2);
                if (m_Interval.lowerBound() < 0.0) {
                    m_Interval.set(m_Interval.lowerBound() + 2.0 * Math.PI, m_Interval.upperBound() + 2.0 * Math.PI);
                }
            }

            // A shear or non-uniform scale can leave the two conjugate diameters skewed;
            // recomputeAxes then makes them orthogonal, and the interval is shifted back by the
            // angle it reports.
            if (!m_MajorAxis.isPerpendicularTo(m_MinorAxis)) {
                double shiftAngle = 0.0;
                if (recomputeAxes(ref shiftAngle)) {
                    m_Interval.set(m_Interval.lowerBound() - shiftAngle, m_Interval.upperBound() - shiftAngle);
                }
            }
        }

        /// <summary>
        /// Returns false for a curve with a zero radius. When several normal feet exist, the one
        /// nearest pointOnCurve's current point is chosen, because getNormalPointEx is called with
        /// bUsePointOnCurve set to true.
        /// </summary>
        public override bool getNormalPoint(RegionPoint2D point, ref RegionPointOnCurve pointOnCurve,
            CommonTol tol = null) {
            if (tol == null) {
                tol = CommonTol.GTol;
            }

            RegionUtil.miniAssert(pointOnCurve.curve() != null);
            if (!isValid()) {
                return false;
            }

            bool usePointOnCurve = true;
            return getNormalPointEx(point, ref pointOnCurve, tol, usePointOnCurve);
        }

        /// <summary>
        /// Works in 3D only to use cross products: projecting each cross product onto the axis
        /// normal gives signed 2D areas. The resulting coefficients are solved as a·cos t + b·sin t
        /// + c = 0.
        /// </summary>
        public override bool getTangentPoint(RegionPoint2D point, ref RegionPointOnCurve pointOnCurve,
            CommonTol tol = null) {
            if (tol == null) {
                tol = CommonTol.GTol;
            }

            RegionUtil.miniAssert(pointOnCurve.curve() != null);
            RegionVector3D toPoint = new RegionVector3D(point - center());
            RegionVector3D majorDir = new RegionVector3D(majorAxis());
            RegionVector3D minorVec = new RegionVector3D(minorAxis());
            RegionVector3D normal = majorDir.crossProduct(minorVec);
            RegionVector3D majorVec = majorDir * majorRadius();
            minorVec = minorVec * minorRadius();
            // a, b and c are the signed areas offset × scaled minor, scaled major × offset, and
            // scaled major × scaled minor, where offset runs from the center to the point.
            double a = toPoint.crossProduct(minorVec).dotProduct(normal);
            double b = majorVec.crossProduct(toPoint).dotProduct(normal);
            double c = majorVec.crossProduct(minorVec).dotProduct(normal);
            int numOfRoots = 0;
            double root1 = 0.0;
            double root2 = 0.0;
            if (!icrbSolveTrigEquation(a, b, c, ref numOfRoots, ref root1, ref root2)) {
                return false;
            }

            // A hint parameter of exactly 0.0 counts as no hint. Otherwise both roots go through
            // icrbGetClosestArcParam with the hint, and the root nearer the hint is moved into
            // root1 so that it is tried first.
            double hintParam = pointOnCurve.parameter();
            RegionUtil.miniAssert(numOfRoots == 0 || numOfRoots == 1 || numOfRoots == 2);
            if (numOfRoots > 0 && hintParam != 0.0) {
                root1 = RegionUtil.icrbGetClosestArcParam(root1, hintParam);
            }

            if (numOfRoots == 2 && hintParam != 0.0) {
                root2 = RegionUtil.icrbGetClosestArcParam(root2, hintParam);
                if (Math.Abs(root2 - hintParam) < Math.Abs(root1 - hintParam)) {
                    RegionUtil.SWAP(ref root1, ref root2);
                }
            }

            // The first in-bound root wins; isInBound may also snap the parameter onto an end of
            // the arc. If neither root is in bound the result is false.
            double param = root1;
            if (!isInBound(ref param)) {
                numOfRoots--;
                if (numOfRoots != 0) {
                    param = root2;
                    if (!isInBound(ref param)) {
                        numOfRoots--;
                    }
                }
            }

            if (numOfRoots != 0) {
                pointOnCurve.setParameter(param);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A point on the center returns 0.0 directly. Otherwise the parameter comes from isOn and
        /// stays 0.0 when the point is off the arc, so a result of 0.0 does not by itself mean the
        /// point is at the start.
        /// </summary>
        public override double paramOf(RegionPoint2D point, CommonTol tol = null) {
            if (tol == null) {
                tol = CommonTol.GTol;
            }

            if (m_Center.isEqualTo(point, tol)) {
                return 0.0;
            }

            double param = 0.0;
            isOn(point, ref param, tol);
            return param;
        }

        /// <summary>
        /// Maps the point into the frame where the ellipse is x²/a² + y²/b² = 1, then checks that
        /// equation within equalPoint. It returns true only when the point is on the ellipse and
        /// its parameter falls within the interval.
        /// </summary>
        public override bool isOn(RegionPoint2D point, ref double param, CommonTol tol = null) {
            if (tol == null) {
                tol = CommonTol.GlobalTol();
            }

            RegionMatrix2D regionMatrix2D = new RegionMatrix2D(m_Center, m_MajorAxis, m_MinorAxis);
            regionMatrix2D.invert();
            RegionPoint2D localPoint = new RegionPoint2D(point);
            localPoint.transformBy(regionMatrix2D);
            double majorSq = m_MajorRadius * m_MajorRadius;
            double minorSq = m_MinorRadius * m_MinorRadius;
            // The test uses the residual of the implicit equation, not a distance, so the
            // effective distance tolerance grows as the radii grow.
            if (CommonTol.isZero(localPoint.x * localPoint.x / majorSq + localPoint.y * localPoint.y / minorSq - 1.0,
                    tol.equalPoint())) {
                // Dividing by the radii turns the local point into cos t and sin t. For example,
                // local (0, b) gives atan2(1, 0) = π/2, and negative results are moved into [0,
                // 2π).
                param = Math.Atan2(localPoint.y / m_MinorRadius, localPoint.x / m_MajorRadius);
                if (param < 0.0) {
                    param += 2.0 * Math.PI;
                }

                if (isInBound(ref param)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A zero-length interval or two zero radii is a point. Exactly one zero radius gives a
        /// line segment. Otherwise it reports kEllipArc and returns false.
        /// </summary>
        public override bool isDegenerate(ref RegionEntity.Type degenerateType, CommonTol tol = null) {
            if (tol == null) {
                tol = CommonTol.GTol;
            }

            if (CommonTol.isZero(m_Interval.length(), m_Interval.tolerance())
                || (CommonTol.isZero(m_MajorRadius, tol.equalReal()) && CommonTol.isZero(m_MinorRadius, tol.equalReal()))) {
                degenerateType = RegionEntity.Type.kPointEnt;
                return true;
            }

            if ((CommonTol.isZero(m_MajorRadius, tol.equalReal()) && !CommonTol.isZero(m_MinorRadius, tol.equalReal()))
                || (!CommonTol.isZero(m_MajorRadius, tol.equalReal()) && CommonTol.isZero(m_MinorRadius, tol.equalReal()))) {
                degenerateType = RegionEntity.Type.kLineSeg;
                return true;
            }

            degenerateType = RegionEntity.Type.kEllipArc;
            return false;
        }

        /// <summary>
        /// Same classification as the type overload, but it also builds the replacement entity; a
        /// non-degenerate arc sets pConvertedEntity to null.
        /// </summary>
        public override bool isDegenerate(ref RegionEntity pConvertedEntity, CommonTol tol = null) {
            if (tol == null) {
                tol = CommonTol.GTol;
            }

            if (CommonTol.isZero(m_Interval.length(), tol.equalReal()) || (CommonTol.isZero(m_MajorRadius, tol.equalReal())
                                                                           && CommonTol.isZero(m_MinorRadius,
                                                                               tol.equalReal()))) {
                // The point is the start point when the major radius is positive, else the center.
                pConvertedEntity = new RegionPosition((m_MajorRadius > 0.0) ? startPoint() : m_Center);
                return true;
            }

            if ((CommonTol.isZero(m_MajorRadius, tol.equalReal()) && !CommonTol.isZero(m_MinorRadius, tol.equalReal()))
                || (!CommonTol.isZero(m_MajorRadius, tol.equalReal()) && CommonTol.isZero(m_MinorRadius, tol.equalReal()))) {
                RegionPoint2D segStart;
                RegionPoint2D segEnd;
                // The segment runs through the center from +r to −r along the major axis, and
                // along the minor axis when the major axis has zero length.
                if (!CommonTol.isZero(m_MajorAxis.length(), tol.equalReal())) {
                    segStart = m_Center + m_MajorRadius * m_MajorAxis;
                    segEnd = m_Center - m_MajorRadius * m_MajorAxis;
                }
                else {
                    segStart = m_Center + m_MinorRadius * m_MinorAxis;
                    segEnd = m_Center - m_MinorRadius * m_MinorAxis;
                }

                pConvertedEntity = new RegionLineSeg(segStart, segEnd);
                return true;
            }


            pConvertedEntity = null;
            return false;
        }

        /// <summary>
        /// True only strictly inside the filled ellipse by more than equalReal; points on the
        /// boundary count as outside. The arc's interval plays no part.
        /// </summary>
        public override bool isInside(RegionPoint2D point, CommonTol tol = null) {
            if (tol == null) {
                tol = CommonTol.GTol;
            }

            RegionMatrix2D regionMatrix2D = new RegionMatrix2D(m_Center, m_MajorAxis, m_MinorAxis);
            regionMatrix2D.invert();
            RegionPoint2D localPoint = new RegionPoint2D(point);
            localPoint.transformBy(regionMatrix2D);
            // A cheap rejection: a point outside the local bounding rectangle cannot be inside.
            if (Math.Abs(localPoint.y) > m_MinorRadius || Math.Abs(localPoint.x) > m_MajorRadius) {
                return false;
            }

            return localPoint.x * localPoint.x / (m_MajorRadius * m_MajorRadius)
                + localPoint.y * localPoint.y / (m_MinorRadius * m_MinorRadius) - 1.0 < 0.0 - tol.equalReal();
        }

        /// <summary>
        /// Closed means the interval spans a full turn, within equalReal; an interval longer than
        /// 2π also counts as closed.
        /// </summary>
        public override bool isClosed(CommonTol tol = null) {
            if (tol == null) {
                tol = CommonTol.GTol;
            }

            return m_Interval.length() > 2.0 * Math.PI - tol.equalReal();
        }

        public override bool isLinear(ref RegionLine line, CommonTol tol = null) {
            return false;
        }

        /// <summary>
        /// overlapDomain1 describes this arc and overlapDomain2 the other curve. Only another
        /// ellipse arc on the same center, radii and axis lines is compared directly; composite
        /// curves and NURBS are delegated, and any other type gives false.
        /// </summary>
        public override bool isOverlapWith(RegionCurve curve, ref RegionInterval overlapDomain1,
            ref RegionInterval overlapDomain2, CommonTol tol = null) {
            if (tol == null) {
                tol = CommonTol.GTol;
            }

            // Disjoint bounding boxes rule out any overlap before the costlier parameter work.
            RegionBoundBlock box = orthoBoundBlock();
            RegionBoundBlock otherBox = curve.orthoBoundBlock();
            if (box.isDisjoint(otherBox, tol)) {
                return false;
            }

            if (type() == curve.type()) {
                RegionEllipArc regionEllipArc = curve as RegionEllipArc;
                if (regionEllipArc == null) {
                    throw new InvalidCastException();
                }

                // Axes are compared as lines with isParallelTo, so an arc with a reversed axis
                // still matches; the direction difference is handled by the clockwise swaps below.
                if (m_Center.isEqualTo(regionEllipArc.center(), tol) && m_MajorAxis.isParallelTo(regionEllipArc.m_MajorAxis, tol)
                    && m_MinorAxis.isParallelTo(regionEllipArc.m_MinorAxis, tol)
                    && CommonTol.EqualDouble(m_MajorRadius, regionEllipArc.m_MajorRadius, tol.equalPoint())
                    && CommonTol.EqualDouble(m_MinorRadius, regionEllipArc.m_MinorRadius, tol.equalPoint())) {
                    // Two full ellipses overlap entirely; in that case both overlap domains are
                    // left untouched.
                    if (isClosed() && regionEllipArc.isClosed()) {
                        return true;
                    }

                    // The open arc's domain is its own interval. Its end points are converted into
                    // this closed arc's parameters, swapped when the two run in opposite senses,
                    // and the upper bound is raised by a turn when it wraps below the lower one.
                    if (isClosed() && !regionEllipArc.isClosed()) {
                        regionEllipArc.getInterval(ref overlapDomain2);
                        RegionPoint2D point = regionEllipArc.evalPoint(overlapDomain2.lowerBound());
                        RegionPoint2D point2 = regionEllipArc.evalPoint(overlapDomain2.upperBound());
                        double lowerParam = paramOf(point, tol);
                        double upperParam = paramOf(point2, tol);
                        if (isClockWise() != regionEllipArc.isClockWise()) {
                            RegionUtil.SWAP(ref lowerParam, ref upperParam);
                        }

                        if (upperParam < lowerParam) {
                            upperParam += 2.0 * Math.PI;
                        }

                        overlapDomain1.set(lowerParam, upperParam);
                        return true;
                    }

                    if (!isClosed() && regionEllipArc.isClosed()) {
                        getInterval(ref overlapDomain1);
                        RegionPoint2D point3 = evalPoint(overlapDomain1.lowerBound());
                        RegionPoint2D point4 = evalPoint(overlapDomain1.upperBound());
                        double lowerParam = regionEllipArc.paramOf(point3, tol);
                        double upperParam = regionEllipArc.paramOf(point4, tol);
                        if (isClockWise() != regionEllipArc.isClockWise()) {
                            RegionUtil.SWAP(ref lowerParam, ref upperParam);
                        }

                        if (upperParam < lowerParam) {
                            upperParam += 2.0 * Math.PI;
                        }

                        overlapDomain2.set(lowerParam, upperParam);
                        return true;
                    }

                    // Both arcs are open. The two domains start as the full intervals, and
                    // coinciding end points in either order confirm the overlap with those domains
                    // unchanged.
                    getInterval(ref overlapDomain1);
                    regionEllipArc.getInterval(ref overlapDomain2);
                    RegionPoint2D point5 = evalPoint(overlapDomain1.lowerBound());
                    RegionPoint2D point6 = evalPoint(overlapDomain1.upperBound());
                    RegionPoint2D point7 = regionEllipArc.evalPoint(overlapDomain2.lowerBound());
                    RegionPoint2D point8 = regionEllipArc.evalPoint(overlapDomain2.upperBound());
                    if ((point5.isEqualTo(point7, tol) && point6.isEqualTo(point8, tol)) ||
                        (point5.isEqualTo(point8, tol) && point6.isEqualTo(point7, tol))) {
                        return true; //just check vertices equality
                    }

                    // The other arc's ends are located on a full ellipse copy, so that paramOf
                    // finds them even where they lie outside this arc's interval.
                    RegionEllipArc fullEllipse = new RegionEllipArc(m_Center, m_MajorAxis, m_MinorAxis, m_MajorRadius, m_MinorRadius);
                    double domain2Lower = fullEllipse.paramOf(point7, tol);
                    double domain2Upper = fullEllipse.paramOf(point8, tol);
                    if (isClockWise() != regionEllipArc.isClockWise()) {
                        RegionUtil.SWAP(ref domain2Lower, ref domain2Upper);
                    }

                    if (domain2Upper < domain2Lower) {
                        domain2Upper += 2.0 * Math.PI;
                    }

                    overlapDomain2.set(domain2Lower, domain2Upper);
                    // The overlap is the intersection of the two parameter ranges in this arc's
                    // terms; its end points are then mapped back into the other arc's parameters
                    // for overlapDomain2.
                    if (overlapDomain1.intersectWith(overlapDomain2, ref overlapDomain1)) {
                        point5 = evalPoint(overlapDomain1.lowerBound());
                        point6 = evalPoint(overlapDomain1.upperBound());
                        domain2Lower = regionEllipArc.paramOf(point5, tol);
                        domain2Upper = regionEllipArc.paramOf(point6, tol);
                        if (isClockWise() != regionEllipArc.isClockWise()) {
                            RegionUtil.SWAP(ref domain2Lower, ref domain2Upper);
                        }

                        if (domain2Upper < domain2Lower) {
                            domain2Upper += 2.0 * Math.PI;
                        }

                        overlapDomain2.set(domain2Lower, domain2Upper);
                        return true;
                    }

                    return false;
                }

                return false;
            }

            if (curve.type() == RegionEntity.Type.kCompositeCurve) {
                RegionCompositeCurve regionCompositeCurve = curve as RegionCompositeCurve;
                if (regionCompositeCurve == null) {
                    throw new InvalidCastException();
                }

                // The composite handles the test with the domains passed in swapped order, so each
                // domain still belongs to its own curve.
                return regionCompositeCurve.isOverlapWith(this, ref overlapDomain2, ref overlapDomain1, tol);
            }

            if (curve.type() == RegionEntity.Type.kNurbCurve) {
                return base.isOverlapWith(curve, ref overlapDomain1, ref overlapDomain2, tol);
            }

            return false;
        }

        /// <summary>
        /// True when the two curves cover the same points. NURBS go to the base class; otherwise
        /// the other curve must be an ellipse arc with the same closedness, center, radii and axis
        /// lines.
        /// </summary>
        public override bool isFullOverlapWith(RegionCurve curve, CommonTol tol = null) {
            if (this == curve) {
                return true;
            }

            if (tol == null) {
                tol = CommonTol.GTol;
            }

            //NurbCurve
            if (curve.type() == RegionEntity.Type.kNurbCurve) {
                return base.isFullOverlapWith(curve, tol);
            }

            //other curve types
            if (type() != curve.type() || isClosed() != curve.isClosed()) {
                return false;
            }

            // Since the type check has already passed, this cast succeeds here.
            RegionEllipArc regionEllipArc = curve as RegionEllipArc;
            if (regionEllipArc == null) {
                throw new InvalidCastException();
            }

            if (!CommonTol.EqualDouble(regionEllipArc.m_MajorRadius, m_MajorRadius, tol.equalReal())
                || !CommonTol.EqualDouble(regionEllipArc.m_MinorRadius, m_MinorRadius, tol.equalReal())
                || !regionEllipArc.m_Center.isEqualTo(m_Center, tol) ||
                !regionEllipArc.m_MajorAxis.isParallelTo(m_MajorAxis, tol)
                || !regionEllipArc.m_MinorAxis.isParallelTo(m_MinorAxis, tol)) {
                return false;
            }

            // A closed pair that passed the geometric checks is equal, so the point tests below
            // only run for open arcs.
            if (!isClosed()) {
                //Paranoidal fuzzy test. Sometimes check start-end points equality is not enough.
                RegionPoint2D mid = evalPoint((m_Interval.lowerBound() + m_Interval.upperBound()) / 2.0);
                RegionPoint2D otherMid = curve.evalPoint((regionEllipArc.m_Interval.lowerBound() + regionEllipArc.m_Interval.upperBound()) / 2.0);
                if (!mid.isEqualTo(otherMid, tol)) {
                    return false;
                }

                //If start-end points of two arcs not coincide then arcs are not equal
                RegionPoint2D start = new RegionPoint2D();
                RegionPoint2D end = new RegionPoint2D();
                RegionPoint2D otherStart = new RegionPoint2D();
                RegionPoint2D otherEnd = new RegionPoint2D();
                hasStartPoint(ref start);
                hasEndPoint(ref end);
                curve.hasStartPoint(ref otherStart);
                curve.hasEndPoint(ref otherEnd);
                if ((start.isEqualTo(otherStart, tol) && end.isEqualTo(otherEnd, tol)) ||
                    (start.isEqualTo(otherEnd, tol) && end.isEqualTo(otherStart, tol))) {
                    return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the given ellipse arc or composite curve covers all of this open arc. A closed
        /// arc always gets false, and a bounding box of the other curve that does not contain this
        /// one rules it out first.
        /// </summary>
        public override bool isFullyOverlappedBy(RegionCurve curve, CommonTol tol = null) {
            if (!curve.isKindOf(RegionEntity.Type.kEllipArc) && curve.type() != RegionEntity.Type.kCompositeCurve) {
                return false;
            }

            if (tol == null) {
                tol = CommonTol.GTol;
            }

            RegionExtents otherExtents = curve.getOrthoExtents();
            RegionExtents extents = getOrthoExtents();
            if (isClosed() || !otherExtents.contains(extents, tol.equalPoint())) {
                return false;
            }

            // Any exception raised inside the block, including the casts checked here, surfaces to
            // the caller as InvalidOperationException.
            try {
                if (curve.isKindOf(RegionEntity.Type.kEllipArc)) {
                    RegionEllipArc regionEllipArc = curve as RegionEllipArc;
                    if (regionEllipArc == null) {
                        throw new InvalidCastException();
                    }

                    if (!CommonTol.EqualDouble(m_MajorRadius, regionEllipArc.m_MajorRadius, tol.equalPoint())
                        || !CommonTol.EqualDouble(m_MinorRadius, regionEllipArc.m_MinorRadius, tol.equalPoint()) ||
                        !m_Center.isEqualTo(regionEllipArc.m_Center, tol) || !m_MajorAxis.isParallelTo(regionEllipArc.m_MajorAxis, tol)
                        || !m_MinorAxis.isParallelTo(regionEllipArc.m_MinorAxis, tol)) {
                        return false;
                    }

                    // An identical full ellipse covers any arc of it.
                    if (curve.isClosed()) {
                        return true;
                    }

                    RegionInterval interval = new RegionInterval();
                    RegionInterval otherInterval = new RegionInterval();
                    getInterval(ref interval);
                    regionEllipArc.getInterval(ref otherInterval);
                    // The midpoint and both end points of this arc must all map, through the other
                    // arc's paramOf, into the other arc's interval.
                    double param = (interval.lowerBound() + interval.upperBound()) / 2.0;
                    double otherParam = regionEllipArc.paramOf(evalPoint(param), tol);
                    if (!otherInterval.contains(otherParam)) {
                        return false;
                    }

                    otherParam = regionEllipArc.paramOf(startPoint(), tol);
                    if (!otherInterval.contains(otherParam)) {
                        return false;
                    }

                    otherParam = regionEllipArc.paramOf(endPoint(), tol);
                    if (!otherInterval.contains(otherParam)) {
                        return false;
                    }

                    return true;
                }

                RegionCompositeCurve regionCompositeCurve = curve as RegionCompositeCurve;
                if (regionCompositeCurve == null) {
                    throw new InvalidCastException();
                }

                // For a composite curve, one member equal to this arc (by isFullOverlapWith) is
                // enough; coverage spread over several members is not detected.
                CommonArray<object> curveList = new CommonArray<object>();
                regionCompositeCurve.getCurveList(ref curveList);
                for (int i = 0; i < curveList.size(); i++) {
                    RegionCurve regionCurve = curveList[i] as RegionCurve;
                    if (regionCurve == null) {
                        throw new NullReferenceException();
                    }

                    if (isFullOverlapWith(regionCurve, tol)) {
                        return true;
                    }
                }

                return false;
            }
            catch {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Always periodic with period 2π; pullInDomain and getSamplePoints depend on this.
        /// </summary>
        public override bool isPeriodic(ref double period) {
            period = 2.0 * Math.PI;
            return true;
        }

        /// <summary>
        /// Unlike the overlap tests, this compares axes as vectors with isEqualTo, so a reversed
        /// axis makes the arcs unequal even if they trace the same points. Interval bounds must
        /// also match within equalReal.
        /// </summary>
        public override bool isEqualTo(RegionEntity entity, CommonTol tol = null) {
            if ((object)entity == this) {
                return true;
            }

            if (tol == null) {
                tol = CommonTol.GTol;
            }

            if (type() != entity.type()) {
                return false;
            }

            RegionEllipArc regionEllipArc = entity as RegionEllipArc;
            if (regionEllipArc == null) {
                throw new InvalidCastException();
            }

            if (regionEllipArc.m_Center.isEqualTo(m_Center, tol) && regionEllipArc.m_MajorAxis.isEqualTo(m_MajorAxis, tol) &&
                regionEllipArc.m_MinorAxis.isEqualTo(m_MinorAxis, tol)
                && CommonTol.EqualDouble(regionEllipArc.m_MajorRadius, m_MajorRadius, tol.equalReal()) &&
                CommonTol.EqualDouble(regionEllipArc.m_MinorRadius, m_MinorRadius, tol.equalReal())
                && CommonTol.EqualDouble(m_Interval.lowerBound(), regionEllipArc.m_Interval.lowerBound(), tol.equalReal()) &&
                CommonTol.EqualDouble(m_Interval.upperBound(), regionEllipArc.m_Interval.upperBound(), tol.equalReal())) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A copy of the arc is used for the RegionPointOnCurve, and the query point itself serves
        /// as the reference for choosing among normal feet. An open arc then also weighs its two
        /// end points.
        /// </summary>
        public override double getClosestPointTo(RegionPoint2D point, CommonTol tol = null) {
            RegionCurve regionCurve = Copy() as RegionCurve;
            if (regionCurve == null) {
                throw new InvalidCastException();
            }

            double result;
            RegionPointOnCurve closePoint = new RegionPointOnCurve(regionCurve);
            if (tol == null) {
                tol = CommonTol.GTol;
            }

            // When no normal foot lies within the interval, the nearer end is the answer; a closed
            // arc is expected to always have a foot, which miniAssert checks.
            if (!getNormalPointEx(point, ref closePoint, tol, false)) {
                RegionUtil.miniAssert(!isClosed());
                RegionInterval regionInterval = new RegionInterval();
                RegionPoint2D lowerPoint = new RegionPoint2D();
                RegionPoint2D upperPoint = new RegionPoint2D();
                getInterval(regionInterval, ref lowerPoint, ref upperPoint);
                result = ((lowerPoint.distanceTo(point) < upperPoint.distanceTo(point))
                    ? regionInterval.lowerBound()
                    : regionInterval.upperBound());
            }
            else if (!isClosed()) {
                // An end point beats the normal foot if it is strictly nearer the query point.
                result = closePoint.parameter();
                double minDistance = point.distanceTo(closePoint.point());
                RegionInterval regionInterval = new RegionInterval();
                RegionPoint2D lowerPoint = new RegionPoint2D();
                RegionPoint2D upperPoint = new RegionPoint2D();
                getInterval(regionInterval, ref lowerPoint, ref upperPoint);
                if (lowerPoint.distanceTo(point) < minDistance) {
                    result = regionInterval.lowerBound();
                    minDistance = lowerPoint.distanceTo(point);
                }

                if (upperPoint.distanceTo(point) < minDistance) {
                    result = regionInterval.upperBound();
                }
            }
            else {
                result = closePoint.parameter();
            }

            return result;
        }

        /// <summary>
        /// t is measured in the ellipse frame, so t = 0 is the end of the major axis and t = π/2
        /// the end of the minor axis, whatever the orientation.
        /// </summary>
        public override RegionPoint2D evalPoint(double param) {
            return m_Center + m_MajorRadius * Math.Cos(param) * m_MajorAxis +
                m_MinorRadius * Math.Sin(param) * m_MinorAxis;
        }

        /// <summary>
        /// derivArray must not be null or this throws, after the point has already been computed.
        /// It is cleared and then receives up to two derivatives, d/dt and d²/dt², for numDeriv of
        /// 1 and 2; higher counts add nothing more.
        /// </summary>
        public override RegionPoint2D evalPoint(double param, int numDeriv, ref CommonArray<RegionVector2D> derivArray) {
            if (derivArray != null) {
                derivArray.clear();
            }

            RegionPoint2D result = evalPoint(param);
            RegionVector2D scaledMajor = m_MajorRadius * m_MajorAxis;
            RegionVector2D scaledMinor = m_MinorRadius * m_MinorAxis;
            double cos = Math.Cos(param);
            double sin = Math.Sin(param);
            if (derivArray == null) {
                throw new NullReferenceException();
            }

            if (numDeriv > 0) {
                RegionVector2D firstDeriv = (0.0 - sin) * scaledMajor + cos * scaledMinor;
                derivArray.append(firstDeriv);
            }

            if (numDeriv > 1) {
                RegionVector2D secondDeriv = (0.0 - cos) * scaledMajor - sin * scaledMinor;
                derivArray.append(secondDeriv);
            }

            return result;
        }

        private static void getEllipticArcPoints(RegionPoint2D center, RegionVector2D majorAxis, RegionVector2D minorAxis,
            double startParam, double paramDetla, int numPoints, ref CommonArray<RegionPoint2D> pointArray) {
            // Appends numPoints points after any already present. cos and sin are advanced by the
            // angle-addition formulas, so each step costs a few multiplies and no trigonometric
            // calls, at the price of rounding that builds up over many steps.
            int oldSize = pointArray.size();
            pointArray.resize(oldSize + numPoints, new RegionPoint2D());
            pointArray.at(oldSize);
            int index = oldSize;
            double param = startParam;
            double cosStep = Math.Cos(paramDetla);
            double sinStep = Math.Sin(paramDetla);
            double cos = Math.Cos(param);
            double sin = Math.Sin(param);
            while (numPoints-- != 0) {
                pointArray[index] = center + majorAxis * cos + minorAxis * sin;
                index++;
                double prevCos = cos;
                cos = cos * cosStep - sin * sinStep;
                sin = prevCos * sinStep + sin * cosStep;
            }
        }

        /// <summary>
        /// Same incremental evaluation as the overload above, also appending each point's
        /// parameter. The parameter is accumulated by repeated addition, so it drifts in step with
        /// the rotated cos and sin.
        /// </summary>
        private static void getEllipticArcPoints(RegionPoint2D center, RegionVector2D majorAxis, RegionVector2D minorAxis,
            double startParam, double paramDetla, int numPoints, ref CommonArray<RegionPoint2D> pointArray,
            ref CommonArray<double> paramArray) {
            int oldSize = pointArray.size();
            pointArray.resize(oldSize + numPoints, new RegionPoint2D());
            pointArray.at(oldSize);
            int index = oldSize;
            paramArray.reserve(0);
            double param = startParam;
            double cosStep = Math.Cos(paramDetla);
            double sinStep = Math.Sin(paramDetla);
            double cos = Math.Cos(param);
            double sin = Math.Sin(param);
            while (numPoints-- != 0) {
                pointArray[index] = center + majorAxis * cos + minorAxis * sin;
                index++;
                double prevCos = cos;
                cos = cos * cosStep - sin * sinStep;
                sin = prevCos * sinStep + sin * cosStep;
                paramArray.append(param);
                param += paramDetla;
            }
        }

        private static void getEllipticArcPoints(RegionPoint2D center, RegionVector2D majorAxis, RegionVector2D minorAxis,
            int iThread, int numThreads, double startParam, double paramDetla, int numPoints, ref CommonArray<RegionPoint2D> pointArray,
            ref CommonArray<double> paramArray) {
            // Splits numPoints points into equal chunks per thread. The last thread takes the remainder.
            // For example, 10 points over 4 threads gives chunks of 3, 3, 3 and 1.
            int chunkSize = (int)Math.Ceiling((double)numPoints / (double)numThreads);
            int firstIndex = iThread * chunkSize;
            if (iThread == numThreads - 1 && chunkSize * numThreads < numPoints) {
                chunkSize = numPoints - firstIndex;
            }

            // The chunk start ignores startParam and begins at firstIndex*paramDetla.
            double chunkStart = (double)firstIndex * paramDetla;
            getEllipticArcPoints(center, majorAxis, minorAxis, chunkStart, paramDetla, chunkSize, ref pointArray, ref paramArray);
        }

        /// <summary>
        /// Same per-thread chunking as the overload above, for callers that do not need parameters.
        /// </summary>
        private static void getEllipticArcPoints(RegionPoint2D center, RegionVector2D majorAxis, RegionVector2D minorAxis,
            int iThread, int numThreads, double startParam, double paramDetla, int numPoints, ref CommonArray<RegionPoint2D> pointArray) {
            int chunkSize = (int)Math.Ceiling((double)numPoints / (double)numThreads);
            int firstIndex = iThread * chunkSize;
            if (iThread == numThreads - 1 && chunkSize * numThreads < numPoints) {
                chunkSize = numPoints - firstIndex;
            }

            double chunkStart = (double)firstIndex * paramDetla;
            getEllipticArcPoints(center, majorAxis, minorAxis, chunkStart, paramDetla, chunkSize, ref pointArray);
        }

        /// <summary>
        /// A closed arc accepts reversed bounds by swapping them. A circle uses r·Δt exactly, and
        /// any other ellipse sums corrected chords over sample points spaced by
        /// maxArcStepAngle(tol).
        /// </summary>
        public override double length(double fromParam, double toParam, double tol = 1E-06) {
            if (toParam < fromParam && isClosed()) {
                RegionUtil.SWAP(ref fromParam, ref toParam);
            }

            double totalLength = 0.0;
            if (isCircular()) {
                totalLength = (toParam - fromParam) * m_MinorRadius;
            }
            else {
                CommonArray<RegionPoint2D> pointArray = new CommonArray<RegionPoint2D>();
                CommonArray<double> paramArray = new CommonArray<double>();
                getSamplePoints(fromParam, toParam, tol, ref pointArray, ref paramArray);
                for (int i = 0; i < pointArray.size() - 1; i++) {
                    double step = paramArray[i + 1] - paramArray[i];
                    // Each chord is scaled by step / (2·sin(step/2)), the arc-to-chord ratio of a
                    // circle over that angle. For example, step = π/2 gives 1.5708 / 1.4142 ≈
                    // 1.111.
                    totalLength += pointArray[i].distanceTo(pointArray[i + 1]) * step / (2.0 * Math.Sin(step / 2.0));
                }
            }

            return totalLength;
        }

        public override double paramAtLength(double datumParam, double length, bool bPositiveParamDir, double tol) {
            if (CommonTol.isZero(length, 1e-10)) {
                return datumParam;
            }

            // Walks along the curve in fixed angular steps until the requested distance is used
            // up. The final correction steps back over the overshoot, turned into parameter by the
            // last step's ratio of angle to chord, so it is only approximate.
            double step = maxArcStepAngle(tol);
            double chord;
            double remaining = length;
            double param = datumParam;
            RegionPoint2D prevPoint = evalPoint(datumParam);
            if (bPositiveParamDir) {
                do {
                    param += step;
                    RegionPoint2D nextPoint = evalPoint(param);
                    chord = nextPoint.distanceTo(prevPoint);
                    prevPoint = nextPoint;
                    remaining -= chord;
                } while (remaining > 0.0);
                // Example of the correction: with step 0.1, a last chord of 0.5 and remaining
                // −0.2, the parameter moves by −0.2·0.1/0.5 = −0.04.
                if (remaining < 0.0) {
                    param += remaining * step / chord;
                }
            }
            else {
                // The backward walk mirrors the forward one, with the step subtracted and the
                // overshoot correction added back.
                do {
                    param -= step;
                    RegionPoint2D nextPoint = evalPoint(param);
                    chord = nextPoint.distanceTo(prevPoint);
                    prevPoint = nextPoint;
                    remaining -= chord;
                } while (remaining > 0.0);
                if (remaining < 0.0) {
                    param -= remaining * step / chord;
                }
            }

            return param;
        }

        /// <summary>
        /// Convenience overload that does not collect parameters; it passes a null paramArray to
        /// the full version.
        /// </summary>
        public override void getSamplePoints(double fromParam, double toParam, double approxEps,
            ref CommonArray<RegionPoint2D> pointArray) {
            CommonArray<double> paramArray = null;
            getSamplePoints(fromParam, toParam, approxEps, ref pointArray, ref paramArray);
        }

        /// <summary>
        /// Appends points, and optionally parameters, without clearing the arrays. It appends
        /// nothing when either end is outside the arc, and a single point when the span is zero and
        /// that parameter is in bound.
        /// </summary>
        public override void getSamplePoints(double fromParam, double toParam, double approxEps,
            ref CommonArray<RegionPoint2D> pointArray, ref CommonArray<double> paramArray) {
            double span = toParam - fromParam;
            bool zeroSpan = CommonTol.isZero(span);
            if (zeroSpan) {
                if (isInBound(ref fromParam)) {
                    pointArray.append(evalPoint(fromParam));
                    if (paramArray != null) {
                        paramArray.append(fromParam);
                    }
                }

                return;
            }

            // isInBound may snap either end onto the arc's bounds or shift it by whole turns, so
            // the sampled span can differ from the one requested.
            if (isInBound(ref fromParam) && isInBound(ref toParam)) {
                //arc CCW direction
                if ((!zeroSpan && CommonTol.EqualDouble(fromParam, toParam)) || toParam < fromParam) {
                    double period = 0.0;
                    if (isPeriodic(ref period)) {
                        toParam += period;
                    }
                }

                if (toParam < fromParam + 1e-9) {
                    toParam += 2.0 * Math.PI;
                }

                // Steps are taken from the wrapped span, so a reversed request samples forward.
                double delta = toParam - fromParam;
                double maxStep = maxArcStepAngle(approxEps);
                // The span is split into equal steps no larger than maxArcStepAngle; for example,
                // a span of π with a maximum step of π/4 gives 4 steps.
                int count = (int)Math.Ceiling(Math.Abs(delta) / maxStep);
                if (count != 0) {
                    delta /= (double)count;
                }

                // Points include both ends, so count steps give count + 1 points; for the π
                // example that is 5.
                count++;
                RegionVector2D majorAxis = m_MajorRadius * m_MajorAxis;
                RegionVector2D minorAxis = m_MinorRadius * m_MinorAxis;
                if (paramArray != null) {
                    getEllipticArcPoints(
                        m_Center,
                        majorAxis,
                        minorAxis,
                        fromParam,
                        delta,
                        count,
                        ref pointArray,
                        ref paramArray);
                }
                else {
                    getEllipticArcPoints(
                        m_Center,
                        majorAxis,
                        minorAxis,
                        fromParam,
                        delta,
                        count,
                        ref pointArray);
                }

                // For a requested full turn, accumulated rounding can leave the last point off the
                // first; the first point is appended again, and paramArray also gets one more
                // entry so both arrays stay the same length.
                if (CommonTol.EqualDouble(span, 2.0 * Math.PI) && !pointArray.First().isEqualTo(pointArray.Last())) {
                    pointArray.append(pointArray.First());
                    if (paramArray != null) {
                        paramArray.append(paramArray.Last());
                    }
                }
            }
        }

        /// <summary>
        /// A count below 1 empties the array. Otherwise it is cleared and filled with exactly
        /// numSamplePoints evenly spaced points from start to end, plus one more on a closed arc
        /// when the last point does not meet the first.
        /// </summary>
        public override void getSamplePoints(int numSamplePoints, ref CommonArray<RegionPoint2D> pointArray) {
            if (numSamplePoints < 1) {
                pointArray.resize(0, new RegionPoint2D());
                return;
            }

            pointArray.clear();
            // The start point is appended, and then getEllipticArcPoints appends numSteps points
            // beginning one step after the start, so the sequence ends on the end point.
            pointArray.append(startPoint());
            if (numSamplePoints > 1) {
                int numSteps = numSamplePoints - 1;
                // For example, 3 samples over [0, π] give a step of π/2: the start, then points at
                // π/2 and π.
                double paramDetla = m_Interval.length() / (double)numSteps;
                RegionVector2D majorAxis = m_MajorRadius * m_MajorAxis;
                RegionVector2D minorAxis = m_MinorRadius * m_MinorAxis;
                getEllipticArcPoints(m_Center, majorAxis, minorAxis, m_Interval.lowerBound() + paramDetla, paramDetla, numSteps, ref pointArray);
                if (isClosed() && !pointArray.First().isEqualTo(pointArray.Last())) {
                    pointArray.append(pointArray.First());
                }
            }
        }

        //This method was implemented for approximation of an ellipse with circles
        public bool approxWithArcs(int numOfArcs, ref CommonArray<RegionCircArc> arcs) {
            // Replaces the ellipse with a chain of circular arcs that runs quadrant by quadrant
            // and is mirrored into the other three quadrants. A circle only samples points and
            // leaves arcs unchanged.
            CommonArray<RegionPoint2D> points = new CommonArray<RegionPoint2D>();
            if (isCircular()) {
                getSamplePoints(numOfArcs, ref points);
            }
            else {
                RegionLineSeg regionLineSeg = new RegionLineSeg();
                RegionLineSeg regionLineSeg2 = new RegionLineSeg();
                RegionLine regionLine = new RegionLine();
                RegionLine regionLine2 = new RegionLine();
                RegionPoint2D minorEnd = new RegionPoint2D();
                RegionPoint2D oppositeMinorEnd = new RegionPoint2D();
                RegionPoint2D intersection = new RegionPoint2D();
                RegionPoint2D arcCenter = new RegionPoint2D();
                // Each quadrant gets numOfArcs / 4 arcs and needs at least 2, so fewer than 8 arcs
                // returns false. A count not divisible by 4 is rounded down: 10 becomes 8.
                int perQuadrant = numOfArcs / 4;
                if (perQuadrant < 2) {
                    return false;
                }

                // Construction points are made by dividing two segments from the start point into
                // equal parts and intersecting lines drawn toward the two ends of the minor axis.
                // The points run from the start point to the minor end.
                minorEnd = center() + m_MinorAxis * m_MinorRadius;
                oppositeMinorEnd = center() - m_MinorAxis * m_MinorRadius;
                regionLineSeg.set(startPoint(), center());
                regionLineSeg2.set(startPoint(), m_MinorAxis * m_MinorRadius);
                double num2 = regionLineSeg2.length() / (double)perQuadrant;
                double num3 = regionLineSeg.length() / (double)perQuadrant;
                points.append(startPoint());
                for (int i = 1; i < perQuadrant; i++) {
                    regionLine.set(regionLineSeg.evalPoint(num3 * (double)i), oppositeMinorEnd);
                    regionLine2.set(regionLineSeg2.evalPoint(num2 * (double)i), minorEnd);
                    if (!regionLine2.intersectWith(regionLine, ref intersection)) {
                        return false;
                    }

                    points.append(intersection);
                }

                points.append(minorEnd);
                // points holds perQuadrant + 1 entries, so this resets numOfArcs to 4·perQuadrant,
                // and arcs is resized to match.
                numOfArcs = (points.size() - 1) * 4;
                arcs.resize(numOfArcs, new RegionCircArc());
                RegionLineSeg regionLineSeg3 = new RegionLineSeg();
                RegionPoint2D lineMid = new RegionPoint2D();
                RegionLine regionLine3 = new RegionLine();
                RegionLine regionLine4 = new RegionLine();
                double rad = 0.0;
                double sweepAngle = 0.0;
                RegionVector2D refVec = new RegionVector2D();
                // The arc ending at the minor end has its center on the minor-axis line and on the
                // perpendicular bisector of its chord, so it meets that vertex square to the axis.
                regionLineSeg3.set(points[perQuadrant], points[perQuadrant - 1]);
                lineMid = regionLineSeg3.midPoint();
                regionLine4.set(lineMid, regionLineSeg3.direction().perpVector());
                regionLine3.set(minorEnd, m_MinorAxis);
                if (!regionLine4.intersectWith(regionLine3, ref arcCenter)) {
                    return false;
                }

                rad = arcCenter.distanceTo(points[perQuadrant - 1]);
                sweepAngle = m_MinorAxis.angleTo(points[perQuadrant - 1] - arcCenter);
                refVec = points[perQuadrant - 1] - arcCenter;
                arcs[perQuadrant - 1] = new RegionCircArc(arcCenter, rad, 0.0, sweepAngle, refVec);
                arcs[perQuadrant - 1].endPoint();
                arcs[perQuadrant - 1].startPoint();
                // Working back toward the start, each arc's center lies on the chord's bisector
                // and on the line from the shared point to the next arc's center, so neighboring
                // arcs share a normal there.
                for (int j = perQuadrant - 1; j > 1; j--) {
                    regionLineSeg3.set(points[j], points[j - 1]);
                    lineMid = regionLineSeg3.midPoint();
                    regionLine4.set(lineMid, regionLineSeg3.direction().perpVector());
                    regionLine3.set(points[j], arcs[j].center());
                    if (!regionLine4.intersectWith(regionLine3, ref arcCenter)) {
                        return false;
                    }

                    rad = arcCenter.distanceTo(points[j - 1]);
                    sweepAngle = (points[j - 1] - arcCenter).angleTo(points[j] - arcCenter);
                    refVec = points[j - 1] - arcCenter;
                    arcs[j - 1] = new RegionCircArc(arcCenter, rad, 0.0, sweepAngle, refVec);
                    arcs[j - 1].endPoint();
                    arcs[j - 1].startPoint();
                }

                // The first arc's center is placed on the major-axis line through the start point,
                // where the curve must cross the axis at right angles.
                regionLine4.set(points[0], m_MajorAxis);
                regionLine3.set(points[1], arcs[1].center());
                if (!regionLine4.intersectWith(regionLine3, ref arcCenter)) {
                    return false;
                }

                rad = arcCenter.distanceTo(points[1]);
                sweepAngle = m_MajorAxis.angleTo(points[1] - arcCenter);
                refVec = new RegionVector2D(m_MajorAxis);
                arcs[0] = new RegionCircArc(arcCenter, rad, 0.0, sweepAngle, refVec);
                arcs[0].endPoint();
                arcs[0].startPoint();
                double radius = arcs[0].radius();
                arcs[2].radius();
                double angle = arcs[2].refVec().angleTo(m_MajorAxis);
                RegionLine regionLine5 = new RegionLine(arcs[2].center(), arcs[2].refVec());
                RegionLine second = new RegionLine(center(), m_MajorAxis);
                RegionPoint2D point3 = new RegionPoint2D();
                RegionPoint2D point4 = arcs[0].center();
                if (!regionLine5.intersectWith(second, ref point3)) {
                    return false;
                }

                double num5 = arcs[2].startPoint().distanceTo(point3);
                double num6 = point3.distanceTo(point4);
                if (CommonTol.isZero(num6)) {
                    return false;
                }

                double num7 = (radius - num5) / num6 + Math.Cos(angle);
                double num8 = Math.Sin(angle);
                double num9 = Math.Sin(Math.PI - angle);
                double v = num7 * num7 - num9 * num9;
                double num10 = num8 * num8 + num9 * num9;
                double num11 = 2.0 * num8 * num9;
                RegionPolynomial polynomial = new RegionPolynomial(num10 * num10 - num11 * num11, 0.0, -(num11 * num11 + 2.0 * v * num10),
                    0.0, v * v);
                CommonArray<double> roots = new CommonArray<double>();
                if (!polynomial.getRoots(ref roots)) {
                    return false;
                }

                double angle2 = 0.0;
                int rootCount = 0;
                for (int k = 0; k < roots.size(); k++) {
                    if (roots[k] != 0.0) {
                        angle2 = Math.Atan(1.0 / roots[k]);
                        if (angle2 > 0.0 && angle2 < CommonTol.PIOVER2) {
                            rootCount++;
                        }
                    }
                }

                RegionCircArc regionCircArc = new RegionCircArc();
                RegionLine symLine = new RegionLine(center(), m_MinorAxis);
                RegionVector2D regionVector2D = new RegionVector2D();
                // Mirrors the first quadrant's arcs across the minor-axis line into the second
                // quadrant in reverse order; for perQuadrant = 2, arcs 0 and 1 go to slots 3 and
                // 2.
                for (int l = numOfArcs / 4 - 1; l >= 0; l--) {
                    arcCenter = new RegionPoint2D(arcs[l].center()).mirror(symLine);
                    regionVector2D = arcs[l].endPoint().mirror(symLine) - arcCenter;
                    int targetIndex = 2 * (numOfArcs / 4) - l - 1;
                    regionCircArc.set(arcCenter, arcs[l].radius(), 0.0, arcs[l].endAng() - arcs[l].startAng(), regionVector2D);
                    // Stores a copy, so that each later set() leaves the arcs already stored alone.
                    arcs[targetIndex] = new RegionCircArc(regionCircArc);
                }

                // Mirrors the upper half across the major-axis line into the lower half; with 8
                // arcs, slots 0 to 3 go to 7 down to 4.
                symLine.set(center(), m_MajorAxis);
                for (int m = numOfArcs / 2 - 1; m >= 0; m--) {
                    arcCenter = new RegionPoint2D(arcs[m].center()).mirror(symLine);
                    regionVector2D = arcs[m].endPoint().mirror(symLine) - arcCenter;
                    int targetIndex = 2 * (numOfArcs / 2) - m - 1;
                    regionCircArc.set(arcCenter, arcs[m].radius(), 0.0, arcs[m].endAng() - arcs[m].startAng(), regionVector2D);
                    arcs[targetIndex] = new RegionCircArc(regionCircArc);
                }
            }

            // The finished arcs are transformed by the matrix built from center and axes, unless
            // that matrix is the identity.
            if (!isCircular()) {
                RegionMatrix2D regionMatrix2D = new RegionMatrix2D(m_Center, m_MajorAxis, m_MinorAxis);
                if (!regionMatrix2D.isIdentity()) {
                    for (int n = 0; n < numOfArcs; n++) {
                        arcs[n].transformBy(regionMatrix2D);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Intersects this arc with a line-like entity by moving a copy of it into the ellipse
        /// frame and solving there. It returns up to two points, counted in intNum, and keeps each
        /// one only if it lies on both the original entity and this arc.
        /// </summary>
        public bool intersectWith(RegionLinearEnt linearCurve, ref int intNum, ref RegionPoint2D point1,
            ref RegionPoint2D point2, CommonTol tol = null) {
            RegionMatrix2D regionMatrix2D = new RegionMatrix2D(m_Center, m_MajorAxis, m_MinorAxis);
            RegionMatrix2D inverse = new RegionMatrix2D(regionMatrix2D);
            inverse.invert();
            RegionLinearEnt regionLinearEnt = linearCurve.Copy() as RegionLinearEnt;
            if (regionLinearEnt == null) {
                throw new InvalidCastException();
            }

            if (tol == null) {
                tol = CommonTol.GTol;
            }

            regionLinearEnt.transformBy(inverse);
            intNum = 0;
            double majorSq = m_MajorRadius * m_MajorRadius;
            double minorSq = m_MinorRadius * m_MinorRadius;
            double param = 0.0;
            // A vertical line in the local frame has no slope, so it is solved directly as x =
            // constant.
            if (regionLinearEnt.direction().isParallelTo(RegionVector2D.kYAxis())) {
                point1.x = (point2.x = regionLinearEnt.pointOnLine().x);
                // A line touching at x = ±a meets the ellipse once, at y = 0.
                if (CommonTol.EqualDouble(Math.Abs(point1.x), m_MajorRadius)) {
                    point1.y = (point2.y = 0.0);
                    point1.transformBy(regionMatrix2D);
                    if (linearCurve.isOn(point1) && isOn(point1, ref param)) {
                        intNum++;
                    }
                }
                else if (Math.Abs(point1.x) < m_MajorRadius) {
                    // From x²/a² + y²/b² = 1, y = ±sqrt(b² − b²x²/a²); the two signs give the two
                    // candidates.
                    double y = Math.Sqrt(minorSq - minorSq * point1.x * point1.x / majorSq);
                    point1.y = y;
                    point1.transformBy(regionMatrix2D);
                    if (linearCurve.isOn(point1) && isOn(point1, ref param)) {
                        intNum++;
                    }

                    point2.y = 0.0 - y;
                    point2.transformBy(regionMatrix2D);
                    if (linearCurve.isOn(point2) && isOn(point2, ref param)) {
                        intNum++;
                        // When the first candidate fails its checks but the second passes, the
                        // second is moved into point1, so a single hit is always reported in
                        // point1.
                        if (intNum == 1) {
                            point1 = new RegionPoint2D(point2);
                        }
                    }
                }
            }
            else {
                double slope = regionLinearEnt.direction().y / regionLinearEnt.direction().x;
                double intercept = regionLinearEnt.pointOnLine().y - regionLinearEnt.pointOnLine().x * slope;
                double interceptSq = intercept * intercept;
                double slopeSq = slope * slope;
                // Substituting y = m·x + k into x²/a² + y²/b² = 1 and multiplying by a²b² gives
                // (b² + a²m²)x² + 2a²mk·x + a²(k² − b²) = 0.
                double quadA = minorSq + majorSq * slopeSq;
                double quadB = 2.0 * slope * intercept * majorSq;
                double quadC = majorSq * (interceptSq - minorSq);
                double discriminant = quadB * quadB - 4.0 * quadA * quadC;
                // A discriminant within tolerance of zero means the line touches the ellipse, so
                // there is one candidate; a negative one means no intersection and returns false.
                if (CommonTol.isZero(discriminant)) {
                    point1.x = (0.0 - quadB) / (2.0 * quadA);
                    point1.y = regionLinearEnt.pointOnLine().y + slope * (point1.x - regionLinearEnt.pointOnLine().x);
                    point1.transformBy(regionMatrix2D);
                    if (linearCurve.isOn(point1) && isOn(point1, ref param)) {
                        intNum++;
                    }
                }
                else if (discriminant > 0.0) {
                    point1.x = (0.0 - quadB + Math.Sqrt(discriminant)) / (2.0 * quadA);
                    point1.y = regionLinearEnt.pointOnLine().y + slope * (point1.x - regionLinearEnt.pointOnLine().x);
                    point1.transformBy(regionMatrix2D);
                    if (linearCurve.isOn(point1) && isOn(point1, ref param)) {
                        intNum++;
                    }

                    point2.x = (0.0 - quadB - Math.Sqrt(discriminant)) / (2.0 * quadA);
                    point2.y = regionLinearEnt.pointOnLine().y + slope * (point2.x - regionLinearEnt.pointOnLine().x);
                    point2.transformBy(regionMatrix2D);
                    if (linearCurve.isOn(point2) && isOn(point2, ref param)) {
                        intNum++;
                        if (intNum == 1) {
                            point1 = new RegionPoint2D(point2);
                        }
                    }
                }
                else {
                    regionLinearEnt = null;
                    return false;
                }
            }

            regionLinearEnt = null;
            return intNum > 0;
        }

        /// <summary>
        /// Finds where lines from remotePoint touch the whole ellipse, ignoring the arc's interval.
        /// It returns true only when two tangent points are found. A point on the ellipse is its
        /// own single tangent point, and a point inside has none.
        /// </summary>
        public bool getTangentPointTo(RegionPoint2D remotePoint, ref int tangentNum, ref RegionPoint2D point1,
            ref RegionPoint2D point2, CommonTol tol = null) {
            if (tol == null) {
                tol = CommonTol.GTol;
            }

            RegionEllipArc regionEllipArc = new RegionEllipArc(m_Center, m_MajorAxis, m_MinorAxis, m_MajorRadius, m_MinorRadius);
            if (regionEllipArc.isOn(remotePoint)) {
                tangentNum = 1;
                point1 = remotePoint;
                return true;
            }

            if (regionEllipArc.isInside(remotePoint)) {
                tangentNum = 0;
                return false;
            }

            // Foci sit at ±c along the major axis with c = sqrt(a² − b²); for a circle c is forced
            // to 0, which also avoids the square root of a tiny negative number.
            double a = m_MajorRadius;
            double b = m_MinorRadius;
            double c = Math.Sqrt(a * a - b * b);
            if (CommonTol.EqualDouble(a, b)) {
                c = 0.0;
            }

            RegionPoint2D farFocus;
            RegionPoint2D nearFocus;
            if (remotePoint.distanceTo(m_Center - c * m_MajorAxis) < remotePoint.distanceTo(m_Center + c * m_MajorAxis)) {
                farFocus = m_Center + c * m_MajorAxis;
                nearFocus = m_Center - c * m_MajorAxis;
            }
            else {
                farFocus = m_Center - c * m_MajorAxis;
                nearFocus = m_Center + c * m_MajorAxis;
            }

            // Uses the reflection property: any point Q with |PQ| = |P·near focus| and |far
            // focus·Q| = 2a makes the perpendicular bisector of near focus to Q a tangent line
            // through P.
            RegionCircArc pointCircle = new RegionCircArc(remotePoint, remotePoint.distanceTo(nearFocus));
            RegionCircArc focusCircle = new RegionCircArc(farFocus, 2.0 * a);
            RegionPoint2D point = new RegionPoint2D();
            RegionPoint2D otherPoint = new RegionPoint2D();
            if (pointCircle.intersectWith(focusCircle, ref tangentNum, ref point, ref otherPoint, tol) && tangentNum == 2) {
                // That bisector runs through the midpoint of near focus and Q and through P. Its
                // touching point is where it meets the line from the far focus to Q, and
                // candidates off the ellipse reduce tangentNum.
                RegionPoint2D mid = nearFocus + (point - nearFocus) * 0.5;
                RegionLine regionLine = new RegionLine(mid, remotePoint);
                if (!regionLine.intersectWith(new RegionLine(farFocus, point), ref point1, tol) || !regionEllipArc.isOn(point1, tol)) {
                    tangentNum--;
                }

                mid = nearFocus + (otherPoint - nearFocus) * 0.5;
                regionLine.set(mid, remotePoint);
                if (!regionLine.intersectWith(new RegionLine(farFocus, otherPoint), ref point2, tol) || !regionEllipArc.isOn(point2, tol)) {
                    tangentNum--;
                }
            }

            return tangentNum == 2;
        }

        /// <summary>
        /// None of these setters validates its input or clears the cached ortho extents.
        /// </summary>
        public void setCenter(RegionPoint2D center) {
            m_Center = new RegionPoint2D(center);
        }

        public void setMinorRadius(double radius) {
            m_MinorRadius = radius;
        }

        public void setMajorRadius(double radius) {
            m_MajorRadius = radius;
        }

        /// <summary>
        /// Only the directions are kept; the two axes are not checked to be perpendicular.
        /// </summary>
        public void setAxes(RegionVector2D majorAxis, RegionVector2D minorAxis) {
            m_MajorAxis = majorAxis.normal();
            m_MinorAxis = minorAxis.normal();
        }

        /// <summary>
        /// Normalization may move both angles by whole turns; for example, (−π/2, −π/4) is stored
        /// as (3π/2, 7π/4).
        /// </summary>
        public void setAngles(double startAngle, double endAngle) {
            m_Interval.set(startAngle, endAngle);
            normalizeIntervalIfRequired();
        }

        /// <summary>
        /// The interval is reset to the default from the parameterless setInterval before the
        /// geometry is replaced.
        /// </summary>
        public void set(RegionPoint2D center, RegionVector2D majorAxis, RegionVector2D minorAxis, double majorRadius, double minorRadius) {
            setInterval();
            m_Center = new RegionPoint2D(center);
            m_MajorAxis = majorAxis.normal();
            m_MinorAxis = minorAxis.normal();
            m_MajorRadius = majorRadius;
            m_MinorRadius = minorRadius;
        }

        public void set(RegionPoint2D center, RegionVector2D majorAxis, RegionVector2D minorAxis, double majorRadius, double minorRadius, double startAngle, double endAngle) {
            m_Center = new RegionPoint2D(center);
            m_MajorAxis = majorAxis.normal();
            m_MinorAxis = minorAxis.normal();
            m_MajorRadius = majorRadius;
            m_MinorRadius = minorRadius;
            m_Interval.set(startAngle, endAngle);
            normalizeIntervalIfRequired();
        }

        /// <summary>
        /// The major axis follows the circle's reference vector, so the angles measured from it
        /// carry over unchanged.
        /// </summary>
        public void set(RegionCircArc sourceCircArc) {
            m_MajorRadius = (m_MinorRadius = sourceCircArc.radius());
            m_Center = new RegionPoint2D(sourceCircArc.center());
            m_Interval.set(sourceCircArc.startAng(), sourceCircArc.endAng());
            normalizeIntervalIfRequired();
            m_MajorAxis = sourceCircArc.refVec().normal();
            // A clockwise source arc flips the minor axis, so isClockWise on the result agrees
            // with the source.
            m_MinorAxis = (sourceCircArc.isClockWise() ? (-m_MajorAxis.perpVector()) : m_MajorAxis.perpVector());
        }

        public bool isCircular(CommonTol tol = null) {
            if (tol == null) {
                tol = CommonTol.GTol;
            }

            return CommonTol.EqualDouble(m_MajorRadius, m_MinorRadius, tol.equalReal());
        }

        /// <summary>
        /// Clockwise when the minor axis points away from the major axis's perpendicular, meaning
        /// the axis frame is mirrored.
        /// </summary>
        public bool isClockWise() {
            return m_MinorAxis.dotProduct(m_MajorAxis.perpVector()) < 0.0;
        }

        public RegionPoint2D center() {
            return m_Center;
        }

        public double majorRadius() {
            return m_MajorRadius;
        }

        public double minorRadius() {
            return m_MinorRadius;
        }

        public RegionVector2D majorAxis() {
            return m_MajorAxis;
        }

        public RegionVector2D minorAxis() {
            return m_MinorAxis;
        }

        public double startAng() {
            return m_Interval.lowerBound();
        }

        public double endAng() {
            return m_Interval.upperBound();
        }

        /// <summary>
        /// Start and end points are always evaluated from the interval bounds, not stored.
        /// </summary>
        public RegionPoint2D startPoint() {
            return evalPoint(m_Interval.lowerBound());
        }

        public RegionPoint2D endPoint() {
            return evalPoint(m_Interval.upperBound());
        }

        /// <summary>
        /// Only nonzero radii are required; the axes and interval are not checked.
        /// </summary>
        public bool isValid() {
            return !CommonTol.isZero(m_MajorRadius)
                && !CommonTol.isZero(m_MinorRadius);
        }

        /// <summary>
        /// Inside the interval the curve is smooth, and 2 is reported everywhere there; outside it
        /// is −1.
        /// </summary>
        public override int continuityAt(double param) {
            if (!m_Interval.contains(param)) {
                return -1;
            }

            return 2;
        }

        /// <summary>
        /// Tests whether param falls on the arc and may rewrite it: onto a bound when it is within
        /// tolerance of an end, or into the interval by whole turns. For example, on [0, π] a param
        /// of 2π + 1 becomes 1.
        /// </summary>
        public override bool isInBound(ref double param, CommonTol tol = null) {
            if (tol == null) {
                tol = CommonTol.GTol;
            }

            RegionInterval regionInterval = new RegionInterval();
            getInterval(ref regionInterval);
            // A zero-length interval accepts only its single parameter value.
            if (CommonTol.isZero(regionInterval.length(), tol.equalReal())) {
                return CommonTol.EqualDouble(regionInterval.lowerBound(), param, tol.equalReal());
            }

            double lowerBound = regionInterval.lowerBound();
            double upperBound = regionInterval.upperBound();
            double angle = param;
            CommonTol commonTol = tol;
            commonTol.setEqualPoint(0.00001);
            // Comparing points rather than numbers catches parameters a full turn away from either
            // end. For example, on [π, 3π/2] a param of −π/2 lands on the end point and becomes
            // 3π/2.
            if (startPoint().isEqualTo(evalPoint(param), commonTol)) {
                param = lowerBound;
                return true;
            }

            if (endPoint().isEqualTo(evalPoint(param), commonTol)) {
                param = upperBound;
                return true;
            }

            if (!(angle < lowerBound - tol.equalReal()) && !(angle > upperBound + tol.equalReal())) {
                if (angle < lowerBound + tol.equalReal()) {
                    param = lowerBound;
                }
                else if (angle > upperBound - tol.equalReal()) {
                    param = upperBound;
                }

                return true;
            }

            // Whole turns are removed or added one at a time. More than 30 turns in either
            // direction throws ArgumentException rather than looping on absurd input.
            int maxTurns = 30;
            int turns = 0;
            while (angle > upperBound + tol.equalReal()) {
                angle -= 2.0 * Math.PI;
                turns++;
                if (turns == maxTurns) {
                    throw new ArgumentException();
                }
            }

            turns = 0;
            while (angle < lowerBound - tol.equalReal()) {
                angle += 2.0 * Math.PI;
                turns++;
                if (turns == maxTurns) {
                    throw new ArgumentException();
                }
            }

            // After wrapping, a value still outside the interval lies in the gap of an open arc.
            if (angle < lowerBound - tol.equalReal() || angle > upperBound + tol.equalReal()) {
                return false;
            }

            if (angle < lowerBound + tol.equalReal()) {
                param = lowerBound;
            }
            else if (angle > upperBound - tol.equalReal()) {
                param = upperBound;
            }
            else {
                param = angle;
            }

            return true;
        }

        /// <summary>
        /// Moves param by whole periods toward the domain, which is m_Interval when refDomain is
        /// null. It shifts down only when the domain starts below zero, and up only when it ends
        /// past one period, so domains within [0, 2π] return the value unchanged.
        /// </summary>
        protected override double pullInDomain(double param, RegionInterval refDomain = null) {
            double period = 0.0;
            double result = param;
            RegionInterval domain = ((refDomain != null) ? refDomain : m_Interval);
            if (!domain.contains(result) && isPeriodic(ref period)) {
                int count = 0;
                int maxCount = 50;
                double upperLimit = domain.upperBound() - domain.tolerance();
                // For example, domain [−1, 1] and param 6: 6 − 2π ≈ −0.283 lies inside, so that is
                // returned. The loop throws once it would run a 51st time.
                while (result > upperLimit && domain.lowerBound() < 0.0 - domain.tolerance()) {
                    result -= period;
                    if (count == maxCount) {
                        throw new ArgumentException();
                    }

                    count++;
                }

                count = 0;
                double lowerLimit = domain.lowerBound() + domain.tolerance();
                while (result < lowerLimit && domain.upperBound() > period + domain.tolerance()) {
                    result += period;
                    if (count == maxCount) {
                        throw new ArgumentException();
                    }

                    count++;
                }
            }

            return result;
        }

        /// <summary>
        /// Shifts an interval by whole periods until it is no longer wholly above or below the
        /// domain. For example, [7, 8] against [0, π] becomes about [0.717, 1.717]. The shifts are
        /// made on the interval object that was passed in.
        /// </summary>
        protected override RegionInterval pullInDomain(RegionInterval interval, RegionInterval refDomain = null) {
            RegionInterval regionInterval = interval;
            RegionInterval domain = ((refDomain != null) ? refDomain : m_Interval);
            double period = 0.0;
            if (!domain.contains(regionInterval) && isPeriodic(ref period)) {
                // A reversed interval is first made forward by raising its upper bound one period.
                if (regionInterval.lowerBound() > regionInterval.upperBound()) {
                    regionInterval.setUpper(regionInterval.upperBound() + period);
                }

                int count = 0;
                int maxCount = 50;
                double upperLimit = domain.upperBound() - domain.tolerance();
                while (regionInterval.lowerBound() > upperLimit) {
                    regionInterval.set(regionInterval.lowerBound() - period, regionInterval.upperBound() - period);
                    if (count == maxCount) {
                        throw new ArgumentException();
                    }

                    count++;
                }

                count = 0;
                double lowerLimit = domain.lowerBound() + domain.tolerance();
                while (regionInterval.upperBound() < lowerLimit) {
                    regionInterval.set(regionInterval.lowerBound() + period, regionInterval.upperBound() + period);
                    if (count == maxCount) {
                        throw new ArgumentException();
                    }

                    count++;
                }
            }

            return regionInterval;
        }

        /// <summary>
        /// Returns false and leaves everything unchanged when the axes are already perpendicular
        /// within tolerance. Otherwise it rotates the conjugate pair by shiftAngle and reports that
        /// angle so the caller can shift the interval.
        /// </summary>
        private bool recomputeAxes(ref double shiftAngle, CommonTol tol = null) {
            if (tol == null) {
                tol = CommonTol.GlobalTol();
            }

            double num = m_MajorAxis.dotProduct(m_MinorAxis);
            if (!CommonTol.isZero(num, tol.equalReal())) {
                RegionVector2D scaledMajor = m_MajorRadius * m_MajorAxis;
                RegionVector2D scaledMinor = m_MinorRadius * m_MinorAxis;
                double num2 = m_MajorRadius * m_MajorRadius - m_MinorRadius * m_MinorRadius;
                // Rotating the skewed conjugate axes by s with tan 2s = 2(A·B)/(|A|^2 - |B|^2)
                // makes them orthogonal. This is the standard conjugate-diameter formula, with A
                // and B the scaled axes.
                shiftAngle = Math.Atan2(2.0 * scaledMajor.dotProduct(scaledMinor), num2) / 2.0;
                if (shiftAngle < 0.0) {
                    shiftAngle += 2.0 * Math.PI;
                }

                // The sign of the 2D cross product records whether the old frame was mirrored, and
                // the new minor axis is flipped to match.
                bool mirrored = m_MajorAxis.x * m_MinorAxis.y - m_MajorAxis.y * m_MinorAxis.x < 0.0;
                num = Math.Sin(shiftAngle);
                num2 = Math.Cos(shiftAngle);
                // The new major vector is the old curve's point at parameter shiftAngle relative
                // to the center, so each old parameter t maps to t − shiftAngle; transformBy
                // applies that shift.
                RegionVector2D newMajor = num2 * scaledMajor + num * scaledMinor;
                RegionVector2D newMinor = -num * scaledMajor + num2 * scaledMinor;
                m_MajorRadius = newMajor.length();
                m_MinorRadius = newMinor.length();
                m_MajorAxis = newMajor.normal();
                m_MinorAxis = m_MajorAxis.perpVector();
                if (mirrored) {
                    m_MinorAxis = -m_MinorAxis;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Largest parameter step whose chord stays within approxEps of a circle of the larger
        /// radius. From the sagitta R(1 − cos(θ/2)) = eps, θ = 2·arccos(1 − eps/R).
        /// </summary>
        private double maxArcStepAngle(double approxEps) {
            double maxRadius = Math.Max(m_MajorRadius, m_MinorRadius);
            // For example, eps = 0.01 and R = 10 give a ratio of 0.001 and θ = 2·arccos(0.999) ≈
            // 0.0894 rad.
            double ratio = approxEps / maxRadius;
            if (ratio <= 0.0) {
                return Math.PI / 16.0;
            }

            // Non-positive or very small ratios use fixed steps, and large ratios reach the π/2
            // cap. Any computed angle is capped at π/4, so even a coarse tolerance still gives at
            // least 8 steps per turn.
            if (ratio < 0.000005) {
                return Math.PI / 500.0;
            }

            double d = 1.0 - ratio;
            if (d <= -1.0) {
                return CommonTol.PIOVER2;
            }

            double angle = RegionUtil.icrbArcCos(d) * 2.0;
            if (angle > CommonTol.OdaPI4) {
                return CommonTol.OdaPI4;
            }

            return angle;
        }

        /// <summary>
        /// Keeps upper ≥ lower, lower ≤ 2π and upper ≥ 0 by moving bounds in whole turns, which
        /// leaves the points on the arc unchanged.
        /// </summary>
        private void normalizeIntervalIfRequired() {
            double lower = m_Interval.lowerBound();
            double upper = m_Interval.upperBound();
            // For example, (5, 1) becomes (5, 1 + 2π ≈ 7.28), which runs forward through zero.
            while (upper < lower) {
                upper += 2.0 * Math.PI;
            }

            if (lower > 2.0 * Math.PI) {
                do {
                    lower -= 2.0 * Math.PI;
                    upper -= 2.0 * Math.PI;
                } while (lower > 2.0 * Math.PI);
            }
            else if (upper < 0.0) {
                do {
                    upper += 2.0 * Math.PI;
                    lower += 2.0 * Math.PI;
                } while (upper < 0.0);
            }

            // A lower bound within tolerance of zero is snapped to exactly 0.0, so later
            // comparisons against 0 and 2π are not thrown off by rounding.
            if (CommonTol.isZero(lower)) {
                lower = 0.0;
            }

            m_Interval.set(lower, upper);
        }

        /// <summary>
        /// Finds the parameter of the foot of a normal from point onto the arc. When several feet
        /// qualify and pointOnCurve's curve is an ellipse arc, it picks the foot nearest refPoint:
        /// pointOnCurve's current point, or the query point when bUsePointOnCurve is false.
        /// </summary>
        private bool getNormalPointEx(RegionPoint2D point, ref RegionPointOnCurve pointOnCurve, CommonTol tol = null,
            bool bUsePointOnCurve = true) {
            if (tol == null) {
                tol = CommonTol.GTol;
            }

            RegionMatrix2D regionMatrix2D = new RegionMatrix2D(new RegionMatrix2D(m_Center, m_MajorAxis, m_MinorAxis));
            regionMatrix2D.invert();
            RegionPoint2D localPoint = new RegionPoint2D(point);
            localPoint.transformBy(regionMatrix2D);
            RegionPoint2D refPoint = new RegionPoint2D();
            if (pointOnCurve == null) {
                throw new NullReferenceException();
            }

            if (pointOnCurve.curve() == null) {
                throw new NullReferenceException();
            }

            if (pointOnCurve.curve().type() == RegionEntity.Type.kEllipArc) {
                if (bUsePointOnCurve) {
                    refPoint = pointOnCurve.point();
                }
                else {
                    refPoint = point;
                }
            }

            RegionVector2D localVec = new RegionVector2D(localPoint.x, localPoint.y);
            // Every normal passes through the center, so a point within 1e-6 of it reports
            // parameter 0 at once.
            if (CommonTol.isZero(localVec.length(), 1e-06)) {
                pointOnCurve.setParameter(0.0);
                return true;
            }

            // Same cos/sin recovery as isOn, giving an angle that is only used to rank candidates
            // when the curve is not an ellipse arc.
            double pointAngle = Math.Atan2(localPoint.y / m_MinorRadius, localPoint.x / m_MajorRadius);
            if (pointAngle < 0.0) {
                pointAngle += 2.0 * Math.PI;
            }

            isInBound(ref pointAngle);
            double candidate = 0.0;
            double param = 0.0;
            bool onAxis = false;
            bool found = false;
            double distToFirst;
            double distToSecond;
            // A point on the local y axis has its normals at the minor vertices, t = π/2 and 3π/2;
            // the distances computed here compare the angle with each vertex.
            if (localVec.isParallelTo(RegionVector2D.kYAxis(), tol)) {
                if (pointAngle >= CommonTol.PIOVER2 && pointAngle <= CommonTol.THREEPIOVER2) {
                    distToFirst = pointAngle - CommonTol.PIOVER2;
                    distToSecond = CommonTol.THREEPIOVER2 - pointAngle;
                }
                else if (pointAngle <= CommonTol.PIOVER2) {
                    distToFirst = CommonTol.PIOVER2 - pointAngle;
                    distToSecond = CommonTol.PIOVER2 + pointAngle;
                }
                else {
                    distToFirst = 2.0 * Math.PI - pointAngle + CommonTol.PIOVER2;
                    distToSecond = pointAngle - CommonTol.THREEPIOVER2;
                }

                if (pointOnCurve.curve() == null) {
                    throw new NullReferenceException();
                }

                // When only one vertex is in bound, that vertex is taken. When neither is in
                // bound, param stays 0 but found is still set.
                if (pointOnCurve.curve().type() == RegionEntity.Type.kEllipArc) {
                    double firstVertex = CommonTol.PIOVER2;
                    double secondVertex = CommonTol.THREEPIOVER2;
                    if (isInBound(ref firstVertex) && isInBound(ref secondVertex)) {
                        if (refPoint.distanceTo(evalPoint(firstVertex)) < refPoint.distanceTo(evalPoint(secondVertex))) {
                            param = firstVertex;
                        }
                        else {
                            param = secondVertex;
                        }
                    }
                    else if (isInBound(ref firstVertex) && !isInBound(ref secondVertex)) {
                        param = firstVertex;
                    }
                    else if (!isInBound(ref firstVertex) && isInBound(ref secondVertex)) {
                        param = secondVertex;
                    }

                    found = true;
                }
                else {
                    if (distToFirst < distToSecond) {
                        candidate = CommonTol.PIOVER2;
                        if (isInBound(ref candidate)) {
                            param = candidate;
                        }
                    }
                    else {
                        candidate = CommonTol.THREEPIOVER2;
                        if (isInBound(ref candidate)) {
                            param = candidate;
                        }
                    }

                    found = true;
                }

                onAxis = true;
            }

            // The same vertex choice along the local x axis, using the major vertices at 0 and π.
            if (localVec.isParallelTo(RegionVector2D.kXAxis(), tol)) {
                if (pointAngle < Math.PI + tol.equalReal()) {
                    distToFirst = pointAngle;
                    distToSecond = Math.PI - pointAngle;
                }
                else {
                    distToFirst = 2.0 * Math.PI - pointAngle;
                    distToSecond = pointAngle - Math.PI;
                }

                if (pointOnCurve.curve() == null) {
                    throw new NullReferenceException();
                }

                if (pointOnCurve.curve().type() == RegionEntity.Type.kEllipArc) {
                    double firstVertex = 0.0;
                    double secondVertex = Math.PI;
                    if (isInBound(ref firstVertex) && isInBound(ref secondVertex)) {
                        if (refPoint.distanceTo(evalPoint(firstVertex)) < refPoint.distanceTo(evalPoint(secondVertex))) {
                            param = firstVertex;
                        }
                        else {
                            param = secondVertex;
                        }
                    }
                    else if (isInBound(ref firstVertex) && !isInBound(ref secondVertex)) {
                        param = 0.0;
                    }
                    else if (!isInBound(ref firstVertex) && isInBound(ref secondVertex)) {
                        param = secondVertex;
                    }

                    found = true;
                }
                else {
                    if (distToFirst < distToSecond) {
                        candidate = 0.0;
                        if (isInBound(ref candidate)) {
                            param = candidate;
                        }
                    }
                    else {
                        candidate = Math.PI;
                        if (isInBound(ref candidate)) {
                            param = candidate;
                        }
                    }

                    found = true;
                }

                onAxis = true;
            }

            // Off both axes, the foot satisfies a²(px − x)/x = b²(py − y)/y. Solving for y and
            // substituting into the ellipse equation gives a quartic in the foot's x, built here
            // from a², b², a² − b² and the local point.
            if (!onAxis) {
                double majorSq = m_MajorRadius * m_MajorRadius;
                double minorSq = m_MinorRadius * m_MinorRadius;
                double sqDiff = majorSq - minorSq;
                double sqDiffSq = sqDiff * sqDiff;
                double coef3 = (-2.0) * majorSq * localPoint.x * sqDiff;
                double coef2 = majorSq * (majorSq * localPoint.x * localPoint.x + minorSq * localPoint.y * localPoint.y - sqDiffSq);
                double coef1 = 2.0 * majorSq * majorSq * localPoint.x * sqDiff;
                RegionPolynomial polynomial = new RegionPolynomial((-1.0) * majorSq * majorSq * majorSq * localPoint.x * localPoint.x,
                    coef1, coef2, coef3, sqDiffSq);
                CommonArray<double> roots = new CommonArray<double>();
                if (polynomial.getRoots(ref roots)) //Polynomial solving
                {
                    CommonArray<double> footParams = new CommonArray<double>();
                    RegionPoint2D foot = new RegionPoint2D();
                    for (int i = 0; i < roots.size(); i++) {
                        foot.x = roots[i];
                        // Feet outside [−a, a] cannot lie on the ellipse, so those roots are
                        // dropped before y is computed.
                        if (foot.x < 0.0 - m_MajorRadius || foot.x > m_MajorRadius) {
                            continue;
                        }

                        // This is the normal condition solved for y. The implicit-equation check
                        // then rejects spurious roots within a loose 0.0003.
                        foot.y = (0.0 - minorSq) * localPoint.y * foot.x / (sqDiff * foot.x - majorSq * localPoint.x);
                        if (!CommonTol.isZero(foot.x * foot.x / majorSq + foot.y * foot.y / minorSq - 1.0,
                                0.0003)) {
                            continue;
                        }

                        candidate = Math.Atan2(foot.y / m_MinorRadius, foot.x / m_MajorRadius);
                        if (candidate < 0.0) {
                            candidate += 2.0 * Math.PI;
                        }

                        if (isInBound(ref candidate)) {
                            footParams.append(candidate);
                        }
                    }

                    double best = 1E+25;
                    if (pointOnCurve.curve() == null) {
                        throw new NullReferenceException();
                    }

                    // For other curve types the foot closest in angle to the point's own angle
                    // wins; for ellipse arcs the foot nearest refPoint wins.
                    if (pointOnCurve.curve().type() != RegionEntity.Type.kEllipArc) {
                        for (int j = 0; j < footParams.size(); j++) {
                            if (Math.Abs(footParams.at(j) - pointAngle) < best) {
                                best = Math.Abs(footParams.at(j) - pointAngle);
                                param = footParams.at(j);
                                found = true;
                            }
                        }
                    }
                    else {
                        for (int k = 0; k < footParams.size(); k++) {
                            double distance = evalPoint(footParams.at(k)).distanceTo(refPoint);
                            if (distance < best) {
                                best = distance;
                                param = footParams.at(k);
                                found = true;
                            }
                        }
                    }
                }
                else {
                    // A failure of the root solver is raised as InvalidOperationException rather
                    // than returned as false.
                    throw new InvalidOperationException();
                }
            }

            // False means no normal foot lies within the arc's interval; pointOnCurve is then left
            // unchanged.
            if (found) {
                pointOnCurve.setParameter(param);
                return true;
            }

            return false;
        }
    }
}
