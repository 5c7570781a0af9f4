/*
 * Two polyline subclasses, a named layout area and a red line, each clone by creating their own
 * type and copying the source. Areas are kept in a collection keyed by Id.
 */
using System.Collections.ObjectModel;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Core.SiteLayout
{
    public sealed class LcLayoutArea : LcPolyLine
    {
        public string Name;
        public override LcElement Clone()
        {
            var clone = new LcLayoutArea() { Name = Name };
            clone.Copy(this);
            return clone;
        }
    }

    public sealed class LcLayoutRedLine : LcPolyLine
    {
        public override LcElement Clone()
        {
            var clone = new LcLayoutRedLine() ;
            clone.Copy(this);
            return clone;
        }
    }

    public sealed class LcLayoutAreaCollection : KeyedCollection<long, LcLayoutArea>
    {
        /// <summary>
        /// KeyedCollection rejects a second area with the same Id.
        /// </summary>
        protected override long GetKeyForItem(LcLayoutArea item)
        {
            return item.Id;
        }
    }
}
