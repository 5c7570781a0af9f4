/*
 * Keyed collection of occlusion markings, indexed by each marking's Id.
 */
namespace AlbeDor.Core
{
    public class OcclusionMarkingCollection : LcKeyedCollection<long, LcOcclusionMarking>
    {
        protected override long GetKeyForItem(LcOcclusionMarking item)
        {
            return item.Id;
        }
    }
}
