/*
 * Element with no state of its own: Clone creates a new Leader and calls Copy, whose cast throws
 * InvalidCastException when the source is another element type.
 */
using AlbeDor.MathLib;
using System.Runtime.CompilerServices;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 引线
    /// </summary>
    public class Leader : LcElement
    {
        public Leader() : base() { }

        public override LcElement Clone()
        {
            Leader g = new Leader();
            g.Copy(this);
            return g;
        }

        public override void Copy(LcElement src)
        {
            var g = (Leader)src;
        }
    }
}
