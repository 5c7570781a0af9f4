/*
 * Stores a combination set as two lists of long pairs, Unions and Subs, and converts them to and
 * from the property dictionary. Each pair is written as a two-element list and read back into a
 * tuple. CombinationSetCollection keys the sets by their Id.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    public sealed class LcCombinationSet : LcObject
    {
        public IElementSet Elementset { get; set; }

        public ListEx<(long, long)> Unions { get; set; } = new ListEx<(long, long)>();
        public ListEx<(long, long)> Subs { get; set; } = new ListEx<(long, long)>();

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // A pair such as (3, 7) is written as the list [3, 7], which FromDictionary turns back
            // into a tuple with ToTupleLong2.
            dict.Add("Unions", Unions.Select(e => new List<long> { e.Item1, e.Item2 }).ToList());
            dict.Add("Subs", Subs.Select(e => new List<long> { e.Item1, e.Item2 }).ToList());
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            var unionsProps = props.GetList("Unions", prop => prop.ToTupleLong2());
            // The lists are replaced, not appended to, so any pairs held before loading are
            // dropped.
            Unions = unionsProps.ToListEx();
            var subsProps = props.GetList("Subs", prop => prop.ToTupleLong2());
            Subs = subsProps.ToListEx();
        }
    }

    public class CombinationSetCollection : LcKeyedCollection<long, LcCombinationSet>
    {
        protected override long GetKeyForItem(LcCombinationSet item)
        {
            return item.Id;
        }
    }

}
