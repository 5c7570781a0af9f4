/*
 * Holds profiles keyed by their Id and rejects a second profile with the same Id. The string
 * indexer does a linear search by Name and returns the first match, or null.
 */
using System.Collections.ObjectModel;
namespace AlbeDor.Core
{
    /// <summary>
    /// 轮廓集合
    /// </summary>
    public class LcProfileCollection : KeyedCollection<long, LcProfile>
    {
        protected override long GetKeyForItem(LcProfile item)
        {
            return item.Id;
        }
        protected override void InsertItem(int index, LcProfile item)
        {
            // A duplicate Id throws a plain Exception before the base collection performs its own
            // key check.
            if (!Contains(item.Id))
            {
                base.InsertItem(index, item);
            }
            else
            {
                throw new Exception("重复轮廓名");
            }
        }

        public LcProfile this[string name]
        {
            get
            {
                return this.FirstOrDefault(b => b.Name == name);
            }
        }

    }
}
