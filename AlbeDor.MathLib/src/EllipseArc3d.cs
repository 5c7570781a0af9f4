/*
 * Curve type for a 3D elliptical arc with no geometric state of its own. Copy and Translate leave
 * it as is, Clone yields a fresh empty instance, and equality is by reference. Every inherited
 * query therefore returns the base defaults.
 */
namespace AlbeDor.MathLib
{
    /// <summary>
    /// 椭圆（三维）弧线类
    /// </summary>
    public class EllipseArc3d : Curve3d
    {
        #region Implement

        public override void Copy(Curve3d src)
        {
        }
        public override Curve3d Clone()
        {
            EllipseArc3d ret=new EllipseArc3d();
            ret.Copy(this);
            return ret;
        }
        public override Curve3d Translate(Vector3 offset)
        {
            return this;
        }

       

        #endregion

        #region Equals
        public override bool Equals(Curve3d obj)
        {
            return ReferenceEquals(this, obj);
        }
        #endregion

        #region Override
        public override Curve3dType Type
        {
            get { return Curve3dType.EllipseArc3d; }
        }

        #endregion
        #region Constructions
        public EllipseArc3d()
        {

        }
        #endregion
    }
}
