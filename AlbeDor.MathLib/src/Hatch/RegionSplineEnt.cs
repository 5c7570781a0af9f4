/*
 * Holds what every 2D spline curve shares: a knot vector and a fit tolerance, with control points,
 * degree and rationality left to derived classes. The curve's working parameter interval,
 * m_Interval, is kept in step with the knot vector: the constructor calls setInterval, setKnotAt
 * rebuilds the interval when an end knot changes, and reverseParam maps it onto the reversed
 * knots. Closure, linearity and end points are worked out from evalPoint, hasStartPoint and
 * hasEndPoint, and from the control points that subclasses supply.
 */
using System;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// 片形样条曲线
    /// </summary>
    abstract class RegionSplineEnt : RegionCurve
    {
        protected RegionKnotVector m_KnotVector = new RegionKnotVector(1e-9);//节点列表
        protected CommonTol m_FitTolerance = new CommonTol();//拟合点的公差
        protected RegionSplineEnt()
        {
            this.setInterval();
        }
        protected RegionSplineEnt(RegionSplineEnt source)
        {
            SelfCopyOperator(source);
        }
        /// <summary>
        /// Copying onto itself does nothing. The knot vector is copied into this object's own
        /// instance through SelfCopyOperator, while m_FitTolerance ends up referring to the
        /// source's CommonTol object.
        /// </summary>
        protected void SelfCopyOperator(RegionSplineEnt source)
        {
            if (this != source)
            {
                base.SelfCopyOperator(source);
                m_KnotVector.SelfCopyOperator(source.m_KnotVector);
                m_FitTolerance = source.m_FitTolerance;
            }
        }
        protected RegionSplineEnt CopyOperator(RegionSplineEnt source)
        {
            SelfCopyOperator(source);
            return this;
        }


        //获得指定节点区间数
        protected int numOfSpans(RegionInterval interval, ref CommonArray<double> knotList)
        {
            RegionKnotVector kv = this.m_KnotVector;
            int startIndex = kv.pieceNum(interval.lowerBound());
            int endIndex = kv.pieceNum(interval.upperBound());

            knotList.append(interval.lowerBound());
            for (int i = startIndex + 1; i <= endIndex; ++i)
            {
                knotList.append(kv[i]);
            }
            if (!CommonTol.EqualDouble(interval.upperBound(), kv[endIndex], 1e-9))
                knotList.append(interval.upperBound());

            return knotList.size() - 1;
        }

        public override bool isKindOf(RegionEntity.Type entityType)
        {
            return entityType == RegionEntity.Type.kSplineEnt || base.isKindOf(entityType);
        }
        public override RegionEntity.Type type()
        {
            return RegionEntity.Type.kSplineEnt;
        }
        /// <summary>
        /// An empty knot vector yields [0,0]; otherwise the domain runs from the first stored knot
        /// to the last, whatever the current interval is.
        /// </summary>
        public override void getNaturalDomain(ref RegionInterval interval)
        {
            if (m_KnotVector.length() != 0)
                interval.set(m_KnotVector[0], m_KnotVector[m_KnotVector.length() - 1]);
            else
                interval.set(0, 0);
        }
        /// <summary>
        /// A closed curve only reverses its knots and keeps its interval. An open curve first
        /// measures how far each interval end lies below the last knot, then places the new
        /// interval that far above the reversed vector's first knot. Example: knots 0..10 and
        /// interval [2,7] give fPram 3 and sPram 8, so if the reversed knots start at 0 the
        /// interval becomes [3,8].
        /// </summary>
        public override void reverseParam()
        {
            if (this.isClosed())
            {
                m_KnotVector.reverse();
            }
            else
            {
                double fPram = m_KnotVector.endParam() - m_Interval.upperBound();
                double sPram = m_KnotVector.endParam() - m_Interval.lowerBound();
                this.m_KnotVector.reverse();
                this.setInterval(new RegionInterval(m_KnotVector.startParam() + fPram, m_KnotVector.startParam() + sPram, 1e-9));

            }
        }
        public virtual RegionPoint2D startPoint() { return this.evalPoint(this.startParam()); }
        public virtual RegionPoint2D endPoint() { return this.evalPoint(this.endParam()); }

        /// <summary>
        /// Changing the first or last knot resets the interval to the knot vector's full
        /// start-to-end range, which drops any narrower interval set earlier.
        /// </summary>
        public virtual void setKnotAt(int i, double value)
        {
            m_KnotVector[i] = value;
            if (i == 0 || i == m_KnotVector.length() - 1)
            {
                RegionInterval temInterval = new RegionInterval();
                temInterval.set(m_KnotVector.startParam(), m_KnotVector.endParam());
                this.setInterval(temInterval);
            }
        }
        public virtual double knotAt(int i) { return this.m_KnotVector[i]; }
        public virtual int numKnots() { return this.m_KnotVector.logicalLength(); }
        public virtual RegionKnotVector knots() { return this.m_KnotVector; }
        /// <summary>
        /// Computed as degree minus the knot's multiplicity plus one, and tol plays no part; e.g.
        /// degree 3 and multiplicity 1 give 3.
        /// </summary>
        public virtual int continuityAtKnot(int i, CommonTol tol = null) { return this.degree() - this.m_KnotVector.multiplicityAt(i) + 1; }
        public CommonTol fitTolerance() { return m_FitTolerance; }

        /// <summary>
        /// A different type() gives false. Otherwise the intervals must match under == and the knot
        /// vectors under isEqualTo; control points are not compared here.
        /// </summary>
        public override bool isEqualTo(RegionEntity entity, CommonTol tol = null)
        {
            if (type() != entity.type()) return false;
            if (!(entity is RegionSplineEnt)) throw new InvalidCastException();
            RegionSplineEnt realEnt = entity as RegionSplineEnt;
            return m_Interval == realEnt.m_Interval && m_KnotVector.isEqualTo(realEnt.m_KnotVector);
        }
        /// <summary>
        /// Closed means that both end points exist and coincide within tol, which defaults to the
        /// global tolerance.
        /// </summary>
        public override bool isClosed(CommonTol tol = null)
        {
            if (tol == null) tol = CommonTol.GlobalTol();
            RegionPoint2D startPt = new RegionPoint2D();
            RegionPoint2D endPt = new RegionPoint2D();
            return hasStartPoint(ref startPt)
                && hasEndPoint(ref endPt)
                && startPt.isEqualTo(endPt, tol);
        }
        /// <summary>
        /// Skips the leading control points that coincide with the first one, builds line from the
        /// first point to the first distinct point, and then requires every later control point to
        /// lie on that line within tol. The result is false for fewer than two control points or
        /// when all of them coincide, and line is set only once a distinct point is found.
        /// </summary>
        public override bool isLinear(ref RegionLine line, CommonTol tol = null)
        {
            if (numControlPoints() < 2)
                return false;
            if (tol == null) tol = CommonTol.GlobalTol();
            int index = 0, controlPointCount = numControlPoints();
            RegionPoint2D startPoint = controlPointAt(index);
            while (index < controlPointCount && startPoint.isEqualTo(controlPointAt(index), tol)) ++index;
            if (index >= controlPointCount) return false;
            else
            {
                controlPointAt(index);
                line.set(startPoint, controlPointAt(index++));
                for (int i = index; i < controlPointCount; ++i)
                {
                    RegionLine realLine = line;
                    RegionUtil.CastCheck(realLine);
                    if (!realLine.isOn(controlPointAt(i), tol))
                        return false;
                }
                return true;
            }

        }
        public int order() { return this.degree() + 1; }

        public virtual double startParam() { return this.m_Interval.lowerBound(); }
        public virtual double endParam() { return this.m_Interval.upperBound(); }

        public abstract void setControlPointAt(int i, RegionPoint2D point);
        public abstract RegionPoint2D controlPointAt(int i);
        public abstract int numControlPoints();
        public abstract bool isRational();
        public abstract int degree();
        public abstract bool hasFitData();

    }
}
