/*
 * Holds a point given by a parameter on its own copy of a curve. It lazily evaluates and caches
 * the point, the first and second derivatives, and the curvature at that parameter. Each method
 * that changes the parameter or the curve calls purge so that cached values never outlive their
 * inputs; purge itself leaves the parameter and the curve alone. The point and derivative
 * accessors return copies of the cached values. Derivatives come from the curve's evalPoint, which
 * fills a list with the first derivative at index 0 and the second at index 1.
 */
using System;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    internal class RegionPointOnCurve : RegionPointEnt
    {
        double m_Parameter = -1e+25;
        RegionCurve m_pCurve;     // The actual parent curve
        RegionPoint2D m_pPoint;      // Cached point or null if not evaluated
        RegionVector2D m_pFirstDeriv;// Cached vector or null
        RegionVector2D m_pSecondDeriv;// Cached vector or null
        double? m_pCurvature;          // Cached curvature or null

        /// <summary>
        /// Drops every cached value so the next query recomputes it from the curve; m_pCurve and
        /// m_Parameter are not touched.
        /// </summary>
        private void purge()
        {
            // Explicitly release everything even if not currently used
            if (m_pPoint != null)
            {
                m_pPoint = null;
            }
            if (m_pFirstDeriv != null)
            {
                m_pFirstDeriv = null;
            }
            if (m_pSecondDeriv != null)
            {
                m_pSecondDeriv = null;
            }
            if (m_pCurvature != null)
            {
                m_pCurvature = null;
            }
        }

        public override RegionEntity Copy()
        {
            return new RegionPointOnCurve(this);
        }

        protected override RegionPoint2D getPoint()
        {
            return point();
        }

        public override void CopyFrom(RegionEntity pEntity)
        {
            CopyOperator(pEntity as RegionPointOnCurve);
        }

        /// <summary>
        /// A null source, which is what CopyFrom passes for an entity of another class, leaves this
        /// point unchanged. Otherwise caches are cleared and the source's curve is copied along
        /// with its parameter. Cached values are not copied and are recomputed on demand.
        /// </summary>
        private void CopyOperator(RegionPointOnCurve source)
        {
            if (source != null && this != source)
            {
                purge();
                if (m_pCurve != null)
                {
                    m_pCurve = null;
                }
                m_pCurve = source.m_pCurve.Copy() as RegionCurve; 
                m_Parameter = source.m_Parameter;
            }
        }

        /// <summary>
        /// Defaults to a line through the origin along the x axis; the parameter keeps its initial
        /// value.
        /// </summary>
        public RegionPointOnCurve()
        {
            m_pCurve = new RegionLine(new RegionPoint2D(0, 0), RegionVector2D.kXAxis());
        }

        /// <summary>
        /// If copying fails, the partly built state is cleared before the exception is rethrown.
        /// </summary>
        public RegionPointOnCurve(RegionPointOnCurve source)
        {
            try
            {
                CopyOperator(source);
            }
            catch
            {
                if (m_pCurve != null)
                {
                    m_pCurve = null;
                }
                purge();
                throw;
            }
        }

        /// <summary>
        /// Copies the curve so that later changes to the caller's curve do not move this point. The
        /// parameter keeps its initial value until setParameter or a point, deriv or curvature
        /// overload sets it.
        /// </summary>
        public RegionPointOnCurve(RegionCurve curve)
        {
            m_pCurve = curve.Copy() as RegionCurve;
        }

        public RegionPointOnCurve(RegionCurve curve, double param)
        {
            m_Parameter = param;
            m_pCurve = curve.Copy()as RegionCurve;
        }

        public override bool isKindOf(Type entityType)
        {
            if (entityType == Type.kPointOnCurve) { return true; }
            return base.isKindOf(entityType);
        }

        public override RegionEntity.Type type() { return RegionEntity.Type.kPointOnCurve; }

        public override bool isEqualTo(RegionEntity entity, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            // Only entities reporting kPointOnCurve are compared; any other type gives false. tol
            // affects only the parameter comparison.
            if (type() == entity.type())
            {
                RegionPointOnCurve pSrcPt = entity as RegionPointOnCurve;
                if (pSrcPt == null)
                {
                    return false;
                }

                RegionCurve otherCurve = pSrcPt.m_pCurve;

                // The parameter is compared within equalReal, and the curves with RegionEntity's ==,
                // which compares their geometry, since every instance holds its own copy of its curve.
                return CommonTol.EqualDouble(pSrcPt.m_Parameter, m_Parameter, tol.equalReal()) &&
                (m_pCurve == otherCurve);
            }
            else
            {
                return false;
            }
        }
        
        /// <summary>
        /// Cached values describe the old geometry, so they are purged before the curve is
        /// transformed. The parameter is kept, so the point moves with the curve.
        /// </summary>
        public override void transformBy(RegionMatrix2D matrix)
        {
            if (m_pCurve == null)
            {
                throw new Exception();
            }
            purge();
            m_pCurve.transformBy(matrix);
        }

        /// <summary>
        /// As in transformBy, caches are cleared before the curve moves, and the parameter stays
        /// the same.
        /// </summary>
        public override void translateBy(RegionVector2D vector)
        {
            if (m_pCurve == null)
            {
                throw new Exception();
            }
            purge();
            m_pCurve.translateBy(vector);
        }
        
        /// <summary>
        /// Evaluates the point on the curve and compares it with the given point within equalPoint,
        /// using the global tolerance when tol is null.
        /// </summary>
        public override bool isOn(RegionPoint2D point, CommonTol tol = null)
        {
            return point2d().isEqualTo(point, tol);
        }

        /// <summary>
        /// Validity only requires a curve; the parameter is not checked against any range of the
        /// curve.
        /// </summary>
        public override bool isValid(CommonTol tol = null)
        {
            return m_pCurve != null;
        }

        /// <summary>
        /// Clears caches and stores a copy of curve, so this point owns its curve independently of
        /// the caller.
        /// </summary>
        public void setCurve(RegionCurve curve)
        {
            purge();
            if (m_pCurve != null)
            {
                m_pCurve = null;
            }
            m_pCurve = curve.Copy() as RegionCurve;
        }

        public void setParameter(double param)
        {
            purge();
            m_Parameter = param;
        }

        public RegionCurve curve()
        {
            return m_pCurve;
        }

        public double parameter()
        {
            return m_Parameter;
        }

        /// <summary>
        /// The curve is evaluated once and the result is cached until the next purge. Each call
        /// returns a new copy, so callers cannot alter the cache.
        /// </summary>
        public RegionPoint2D point()
        {
            if (m_pCurve == null)
            {
                throw new Exception();
            }
            if (m_pPoint == null)
            {
                m_pPoint = new RegionPoint2D(m_pCurve.evalPoint(m_Parameter));
            }
            return new RegionPoint2D(m_pPoint);
        }

        public RegionPoint2D point(double param)
        {
            purge();
            m_Parameter = param;
            return point();
        }

        /// <summary>
        /// setCurve purges again, which does no harm because the parameter is assigned after it.
        /// </summary>
        public RegionPoint2D point(RegionCurve curve, double param)
        {
            purge();
            setCurve(curve);            
            m_Parameter = param;
            return point();
        }
        /// <summary>
        /// 一阶导：order=1
        /// 二阶导：order=2
        /// </summary>
        public RegionVector2D deriv(int order)
        {
            // Only orders 1 and 2 are supported; any other order throws, as does an evaluation
            // that yields too few derivatives. Either order also fills the point cache as a
            // by-product.
            if (m_pCurve == null)
            {
                throw new Exception();
            }
            CommonArray<RegionVector2D> derivatives = new CommonArray<RegionVector2D>();
            if (order == 1)
            {
                if (m_pFirstDeriv == null)
                {
                    RegionPoint2D pt;
                    // evalPoint returns the point and fills the list with derivatives up to the
                    // requested order.
                    pt = m_pCurve.evalPoint(m_Parameter, 1, ref derivatives);
                    var derivativesLen = derivatives.Count();
                    if (m_pPoint == null)
                    {
                        m_pPoint = new RegionPoint2D(pt);
                    }
                    if (derivatives.Count() > 0)
                    {
                        m_pFirstDeriv = new RegionVector2D(derivatives.ElementAt(0));
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
                return new RegionVector2D(m_pFirstDeriv);
            }
            else if (order == 2)
            {
                if (m_pSecondDeriv == null)
                {
                    RegionPoint2D pt;
                    // An order-2 evaluation also yields the first derivative. It is cached here if
                    // missing, so a later deriv(1) needs no new evaluation.
                    pt = m_pCurve.evalPoint(m_Parameter, 2, ref derivatives);
                    if (m_pPoint == null)
                    {
                        m_pPoint = new RegionPoint2D(pt);
                    }
                    if (m_pFirstDeriv == null)
                    {
                        if (derivatives.Count() > 0)
                        {
                            m_pFirstDeriv = new RegionVector2D(derivatives.ElementAt(0));
                        }
                        else
                        {
                            throw new Exception();
                        }
                    }
                    if (derivatives.Count() > 1)
                    {
                        m_pSecondDeriv = new RegionVector2D(derivatives.ElementAt(1));
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
                return new RegionVector2D(m_pSecondDeriv);
            }
            else
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Replaces the parameter, discarding the caches for the old one, then evaluates.
        /// </summary>
        public RegionVector2D deriv(int order, double param)
        {
            purge();
            m_Parameter = param;
            return deriv(order);
        }

        /// <summary>
        /// The parameter is set before setCurve, which still works because purge leaves m_Parameter
        /// alone.
        /// </summary>
        public RegionVector2D deriv(int order, RegionCurve curve, double param)
        {
            purge();
            m_Parameter = param;
            setCurve(curve);
            return deriv(order);
        }

        /// <summary>
        /// A point is singular when its first derivative has zero length within tol. The check
        /// evaluates and caches deriv(1), and it throws as deriv does when there is no curve or no
        /// derivative.
        /// </summary>
        public bool isSingular(CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            return deriv(1).isZeroLength(tol);
        }

        /// <summary>
        /// 曲线在指定点的曲率
        /// </summary>
        public bool curvature(ref double result)
        {
            // A singular point has no defined curvature, so false is returned. Because isSingular
            // has already cached the first derivative, the branch below runs only when the second
            // derivative is missing.
            if (!isSingular())
            {
                if (m_pCurvature == null)
                {
                    // An evaluation that fails, or that yields fewer than two derivatives so that
                    // ElementAt throws, is caught here. Caches are purged and false is returned
                    // instead of an exception.
                    try
                    {
                        if (m_pFirstDeriv == null || m_pSecondDeriv == null)
                        {
                            // unless both derivatives in the cache we fetch them together to avoid unnecessary
                            // calculations
                            CommonArray<RegionVector2D> derivatives = new CommonArray<RegionVector2D>();
                            RegionPoint2D pt;

                            pt = m_pCurve.evalPoint(m_Parameter, 2, ref derivatives);

                            if (m_pPoint == null)
                            {
                                m_pPoint = new RegionPoint2D(pt);
                            }
                            if (m_pFirstDeriv == null)
                            {
                                m_pFirstDeriv = new RegionVector2D(derivatives.ElementAt(0));
                            }
                            if (m_pSecondDeriv == null)
                            {
                                m_pSecondDeriv = new RegionVector2D(derivatives.ElementAt(1));
                            }
                        }
                        m_pCurvature = 0.0;
                    }catch
                    {
                        purge();
                        return false;
                    }

                    // Speed is |r'|. For a circle of radius 2 traced as (2cos t, 2sin t) at t=0,
                    // r'=(0,2) and r''=(-2,0), so |0*0 - 2*(-2)| / 2^3 = 4/8 = 0.5, the reciprocal
                    // of the radius.
                    double speed = m_pFirstDeriv.length();
                    
                    CommonTol tol = CommonTol.GlobalTol();
                    // A near-zero speed would make the cubed denominator vanish, so false is
                    // returned.
                    if (CommonTol.isZero(speed, tol.equalReal())) { return false; }
                    //κ = |x' y" - y' x"| / |r'|^3
                    m_pCurvature = (Math.Abs(m_pFirstDeriv.x * m_pSecondDeriv.y -
                                                 m_pFirstDeriv.y * m_pSecondDeriv.x) / (speed * speed * speed));
                }
                // Later calls return the cached curvature until the next purge.
                result = (double)m_pCurvature;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Discards the caches for the old parameter and computes the curvature at param; result is
        /// written only when true is returned.
        /// </summary>
        public bool curvature(double param, ref double result)
        {
            purge();
            m_Parameter = param;
            return curvature(ref result);
        }
    }
}
