/*
 * Element with no state of its own: Clone creates a new MLeader and calls Copy, whose cast throws
 * InvalidCastException when the source is another element type.
 */
using AlbeDor.MathLib;
using System.Runtime.CompilerServices;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 多重引线
    /// </summary>
    public class MLeader : LcElement
    {
        public MLeader() : base() { }

        public override LcElement Clone()
        {
            MLeader g = new MLeader();
            g.Copy(this);
            return g;
        }

        public override void Copy(LcElement src)
        {
            var g = (MLeader)src;
        }
    }
}
