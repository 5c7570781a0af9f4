/*
 * Defines a two-dimensional solid element; Clone makes a new instance and passes it to Copy, which
 * only casts the source to Solid.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    //SOLID, 二维元素
    public class Solid : LcElement
    {
        public Solid() : base()
        {

        }
        public override LcElement Clone()
        {
            Solid ele = new Solid();
            ele.Copy(this);
            return ele;
        }

        public override void Copy(LcElement src)
        {            
            Solid line = (Solid)src;
        }
    }
}
