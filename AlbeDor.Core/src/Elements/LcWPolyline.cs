/*
 * Defines a two-dimensional element type; Clone makes a new instance and passes it to Copy, which
 * only casts the source to LcWPolyline.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    //多断线, 在平台定义, 二维元素
    public class LcWPolyline : LcElement
    {
        public LcWPolyline() : base()
        {

        }
        public override LcElement Clone()
        {
            LcWPolyline ele = new LcWPolyline();
            ele.Copy(this);
            return ele;
        }

        public override void Copy(LcElement src)
        {            
            LcWPolyline line = (LcWPolyline)src;
        }
    }
}
