/*
 * An element with no state of its own: Clone builds a new instance, and Copy only casts the
 * source, so nothing is transferred.
 */
using static AlbeDor.MathLib.Vector2;
using AlbeDor.MathLib;
using System.Text.Json.Serialization;

namespace AlbeDor.Core.Elements
{
    public class LcMLine : LcElement
    {
        public LcMLine() : base()
        {

        }

        public override LcElement Clone()
        {
            LcMLine spline = new LcMLine();
            spline.Copy(this);
            return spline;
        }

        public override void Copy(LcElement src)
        {
            var item = (LcMLine)src;
        }

    }
}
