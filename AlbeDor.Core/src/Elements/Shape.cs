/*
 * Element with no state of its own: Clone creates a new Shape and calls Copy, whose cast throws
 * InvalidCastException when the source is another element type.
 */
using AlbeDor.MathLib;
using System.Runtime.CompilerServices;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 形
    /// </summary>
    public class Shape : LcElement
    {
        public Shape() : base() { }

        public override LcElement Clone()
        {
            Shape g = new Shape();
            g.Copy(this);
            return g;
        }

        public override void Copy(LcElement src)
        {
            var g = (Shape)src;
        }
    }
}
