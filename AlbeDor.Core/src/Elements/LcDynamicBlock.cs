/*
 * A block subclass that carries a Uuid, and a keyed collection that stores such blocks and finds
 * them by that Uuid.
 */
using System.Collections.ObjectModel;

namespace AlbeDor.Core.Elements
{
    public class LcDynamicBlock : LcBlock
    {
        public string Uuid { get; set; }
    }

    public class LcDynamicBlockCollection : KeyedCollection<string, LcDynamicBlock>
    {
        protected override string GetKeyForItem(LcDynamicBlock item)
        {
            return item.Uuid;
        }
    }


}
