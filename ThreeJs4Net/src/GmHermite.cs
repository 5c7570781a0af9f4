/*
 * Declares a curve of type Hermite that carries a start tangent and an end tangent as Vector3
 * fields.
 */
using AlbeDor.MathLib;
namespace ThreeJs4Net
{ 
    //厄密曲线
    public class GmHermite : GmCurve
    {
        public Vector3 tgStart;
        public Vector3 tgEnd;
        public GmHermite(double startX, double startY,double startTgx,double startTgy, double endX, double endY,
            double endTgx, double endTgy) : base(GmCurveType.Hermite)
        {
            

        }
    }
}
