/*
 * Resources are held in a keyed collection indexed by Uuid, so each Uuid can appear at most once.
 */
using System.Collections.ObjectModel;

namespace AlbeDor.Core
{
    public class Resource : LcObject
    {
        public string Uuid { get; set; }
    }

    public class ResourceCollection : KeyedCollection<string, Resource>
    {
        protected override string GetKeyForItem(Resource item)
        {
            return  item.Uuid;
        }
    }
}
