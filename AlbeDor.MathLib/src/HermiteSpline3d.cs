/*
 * Hermite spline curve type with no state. Copy and Translate do nothing, Clone returns a new
 * empty instance, equality is reference identity, and Type reports HermiteSpline3d, so all
 * geometry queries keep the base defaults.
 */
namespace AlbeDor.MathLib
{
    public class HermiteSpline3d : Curve3d
    {
        #region Override
        public override void Copy(Curve3d src)
        {
        }

        public override Curve3d Clone()
        {
            HermiteSpline3d ret= new HermiteSpline3d();
            ret.Copy(this);
            return ret;
        }

        public override Curve3d Translate(Vector3 offset)
        {
            return this;
        }

        public override bool Equals(Curve3d obj)
        {
            return ReferenceEquals(this, obj);
        }
        #endregion

        #region Override
        public override Curve3dType Type
        {
            get { return Curve3dType.HermiteSpline3d; }
        }


        #endregion
        #region Constructions
        public HermiteSpline3d()
        {
        }
        #endregion
    }

}
