/*
 * Element with no state of its own: Clone creates a new Tolerance and calls Copy, whose cast
 * throws InvalidCastException when the source is another element type.
 */
using AlbeDor.MathLib;
using System.Runtime.CompilerServices;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 形位公差
    /// </summary>
    public class Tolerance : LcElement
    {
        public Tolerance() : base() { }

        public override LcElement Clone()
        {
            Tolerance g = new Tolerance();
            g.Copy(this);
            return g;
        }

        public override void Copy(LcElement src)
        {
            var g = (Tolerance)src;
        }
    }
}
