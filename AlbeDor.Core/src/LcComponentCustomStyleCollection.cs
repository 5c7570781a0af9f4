/*
 * Stores custom styles keyed by their inherited Id, so adding a duplicate Id throws.
 */
namespace AlbeDor.Core
{
    public class LcComponentCustomStyleCollection : System.Collections.ObjectModel.KeyedCollection<long, LcComponentCustomStyle>
    {
        protected override long GetKeyForItem(LcComponentCustomStyle item)
        {
            return item.Id;
        }
    }
}
