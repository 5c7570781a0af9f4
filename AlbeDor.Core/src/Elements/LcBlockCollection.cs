/*
 * Stores blocks keyed by Id while keeping block names unique at insertion. Adding a block marks it
 * Add and removing one marks it Delete. Lookup by name scans the whole list.
 */
using System.Linq;
namespace AlbeDor.Core.Elements
{
    public class LcBlockCollection : LcKeyedCollection<long, LcBlock>
    {
        protected override long GetKeyForItem(LcBlock item)
        {
            return item.Id;
        }

        protected override void InsertItem(int index, LcBlock item)
        {
            // A duplicate name throws before insertion, so the rejected block's DirtyType stays
            // unchanged.
            if (this[item.Name] == null)
            {
                item.DirtyType = DirtyType.Add;
                base.InsertItem(index, item);
            }
            else
            {
                throw new System.Exception("重复块名");
            }
        }

        protected override void RemoveItem(int index)
        {
            var item = this.Items[index];
            // The item is taken out first and only then marked Delete.
            base.RemoveItem(index);
            item.DirtyType = DirtyType.Delete;
        }

        public LcBlock this[string name]
        {
            get
            {
                return this.FirstOrDefault(b => b.Name == name);
            }
        }

    }

}
