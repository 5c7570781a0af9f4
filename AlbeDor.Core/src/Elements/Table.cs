/*
 * Element with no state of its own: Clone creates a new Table and calls Copy, whose cast throws
 * InvalidCastException when the source is another element type.
 */
using AlbeDor.MathLib;
using System.Runtime.CompilerServices;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 表格
    /// </summary>
    public class Table : LcElement
    {
        public Table() : base() { }

        public override LcElement Clone()
        {
            Table g = new Table();
            g.Copy(this);
            return g;
        }

        public override void Copy(LcElement src)
        {
            var g = (Table)src;
        }
    }
}
