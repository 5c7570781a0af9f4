/*
 * Element with no state of its own: Clone creates a new LcBlockArrayRef and calls Copy, whose cast
 * throws InvalidCastException when the source is another element type.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 图块套数引用
    /// </summary>
    public class LcBlockArrayRef : LcElement
    {
        public LcBlockArrayRef() : base() { }

        public override LcElement Clone()
        {
            LcBlockArrayRef btRef = new LcBlockArrayRef();
            btRef.Copy(this);
            return btRef;
        }

        public override void Copy(LcElement src)
        {
            var btRef = (LcBlockArrayRef)src;
        }
    }
}
