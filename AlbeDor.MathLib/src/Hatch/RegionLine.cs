/*
 * Represents an unbounded 2D line as a point plus a direction, built on RegionLinearEnt, which
 * holds m_Point, m_Dir and the parameter interval and does the evaluation, intersection and bound
 * tests. The constructors and both set overloads normalize the direction, so a parameter step of
 * one moves one unit of distance, and a zero direction collapses the interval to the single value
 * 0. Start and end points are reported as absent, and setInterval reports false without touching
 * the interval.
 */
using System;

namespace AlbeDor.MathLib.Hatch
{
    internal class RegionLine : RegionLinearEnt
    {
        public override bool hasStartPoint(ref RegionPoint2D startPoint)
        {
            return false;
        }

        public override bool hasEndPoint(ref RegionPoint2D endPoint)
        {
            return false;
        }

        /// <summary>
        /// With no arguments the line passes through the origin along the X axis.
        /// </summary>
        public RegionLine() { m_Point = new RegionPoint2D(0, 0); m_Dir = RegionVector2D.kXAxis(); }
        public RegionLine(RegionLine source) { SelfCopyOperator(source); }
        public RegionLine(RegionPoint2D point, RegionVector2D vector, RegionInterval intv) : base(intv) { @set(point, vector); }
        public RegionLine(RegionPoint2D point, RegionVector2D vector) { @set(point, vector); }
        public RegionLine(RegionPoint2D point1, RegionPoint2D point2) { @set(point1, point2); }
        public override bool isKindOf(RegionEntity.Type entityType)
        {
            return (entityType == RegionEntity.Type.kLine || base.isKindOf(entityType));
        }
        public override RegionEntity.Type type()
        {
            return RegionEntity.Type.kLine;
        }
        public override RegionEntity Copy()
        {
            return new RegionLine(this);
        }
        public override void CopyFrom(RegionEntity pEntity)
        {
            if (!(pEntity is RegionLine pLine))
            {
                throw new InvalidCastException();
            }

            SelfCopyOperator(pLine);
        }
        /// <summary>
        /// Resets the interval through the no-argument set, the same call set uses for a
        /// non-degenerate line.
        /// </summary>
        public override void getNaturalDomain(ref RegionInterval interval)
        {
            interval.@set();
        }
        public override bool setInterval(RegionInterval interval)
        {
            //Throw a wobbly here. Can only set interval for lines and circles if
            //they are part of a composite curve. Opposite can't be said for ellipses.
            return false;
        }

        public virtual void getInterval(ref RegionInterval interval, RegionPoint2D start, RegionPoint2D end)
        {
            interval = new RegionInterval(m_Interval);
        }
        /// <summary>
        /// Only the direction flips and m_Point stays, so parameter t now names the point that used
        /// to sit at -t.
        /// </summary>
        public override void reverseParam()
        {
            m_Dir *= -1.0;
        }
        /// <summary>
        /// The other curve must be exactly the same type, so both are unbounded lines and sharing a
        /// carrier line is full overlap.
        /// </summary>
        public override bool isFullOverlapWith(RegionCurve curve, CommonTol tol = null)
        {
            if (this.type() != curve.type()) return false;
            if (!(curve is RegionLinearEnt linearEnt)) return false;
            return this.isColinearTo(linearEnt, tol);
        }

        /// <summary>
        /// For an unbounded line the part a colinear entity shares with it is that whole entity, so
        /// the overlap returned is a copy of pLinearCurve; on false overlapCurve is left null.
        /// </summary>
        public override bool isOverlapWith(RegionLinearEnt pLinearCurve, ref RegionLinearEnt overlapCurve, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            overlapCurve = null;

            if (isColinearTo(pLinearCurve))
            {
                overlapCurve = pLinearCurve.Copy() as RegionLinearEnt;
                return true;
            }
            return false;
        }
        public enum PointClass
        {
            kOnLeft,
            kOnRight,
            kOnLine
        };
        /// <summary>
        /// sinAngle is the cross product m_Dir × (point - m_Point); positive means
        /// counterclockwise, so left. Example: m_Point (0,0), m_Dir (1,0), point (0,1) gives 1·1 -
        /// 0·0 = 1, kOnLeft; point (0,-1) gives -1, kOnRight. With a unit m_Dir the value is the
        /// signed distance, so 1e-9 is an absolute distance band.
        /// </summary>
        public PointClass pointTest(RegionPoint2D point)
        {
            RegionVector2D vect1 = new RegionVector2D(m_Dir);
            RegionVector2D vect2 = point - m_Point;
            double sinAngle = vect1.x * vect2.y - vect2.x * vect1.y;
            if (CommonTol.isZero(sinAngle, 1e-9))
            {
                return PointClass.kOnLine;
            }
            else if (sinAngle < 0)
            {
                return PointClass.kOnRight;
            }
            else
            {
                return PointClass.kOnLeft;
            }
        }

        /// <summary>
        /// The segment shares m_Point and m_Dir, so fromParam and toParam mean the same points on
        /// it as on this line.
        /// </summary>
        public override RegionCurve getSubCurve(double fromParam, double toParam)
        {
            RegionLineSeg pLineSeg = new RegionLineSeg(m_Point, m_Dir);
            pLineSeg.setInterval(new RegionInterval(fromParam, toParam, 1E-9));
            return pLineSeg;
        }

        /// <summary>
        /// The direction is taken from vector.normal(); a zero-length result makes the interval the
        /// single value [0,0], so the line collapses to m_Point.
        /// </summary>
        public void set(RegionPoint2D point, RegionVector2D vector)
        {
            m_Point = new RegionPoint2D(point);
            m_Dir = vector.normal();
            if (CommonTol.isZero(m_Dir.lengthSqrd(), 1e-18))
            {
                m_Interval.@set(0.0, 0.0);
            }
            else
            {
                m_Interval.@set();
            }
        }

        /// <summary>
        /// Coincident points leave m_Dir as a zero vector with interval [0,0]. Otherwise the
        /// direction is normalized, so point2 sits at a parameter equal to its distance: (1,1) and
        /// (4,5) give direction (3,4) → (0.6,0.8), and point2 at t = 5.
        /// </summary>
        public void set(RegionPoint2D point1, RegionPoint2D point2)
        {
            m_Point = new RegionPoint2D(point1);
            m_Dir = point2 - point1;
            if (CommonTol.isZero(m_Dir.lengthSqrd(), 1e-18))
            {
                m_Interval.@set(0.0, 0.0);
            }
            else
            {
                m_Dir.normalize();
                m_Interval.@set();
            }
        }
        public override int continuityAt(double param)
        {
            return 1; //i.e., C1 continuous
        }
        /// <summary>
        /// Returns this so assignments can be chained.
        /// </summary>
        public RegionLine CopyOperator(RegionLine line)
        {
            SelfCopyOperator(line);
            return this;
        }
    }
}
