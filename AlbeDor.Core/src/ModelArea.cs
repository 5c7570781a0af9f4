/*
 * Model tree node whose children are ModelSite objects, kept in a thread-safe list behind a
 * read-only IEnumerable. Removal is two-phase: sites are flagged Delete elsewhere, and
 * ClearErasedChildren later detaches and drops them, while AddSites parents new sites and flags
 * them Add.
 */
using System.Collections;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    public class ModelArea : ModelObject
    {
        public IEnumerable<ModelSite> Sites { get; } = new MathLib.ThreadSafeList<ModelSite>();
        public override IEnumerable<ModelObject> Children => Sites;
        public ModelArea AddSites(params ModelSite[] sites)
        {
            // The property exposes only IEnumerable, so the concrete list is recovered to add
            // items.
            var sList = Sites as MathLib.ThreadSafeList<ModelSite>;
            foreach (var s in sites)
            {
                s.Parent = this;
                sList.Add(s);
                s.DirtyType = DirtyType.Add;
            }
            return this;
        }
        public override ModelObject ClearErasedChildren()
        {
            // 注意List.Remove中，对外部ForEach不友好
            // 因此需要显式访问sites并进行修改
            var sites = Sites as MathLib.ThreadSafeList<ModelSite>;
            // Walking backwards keeps RemoveAt from shifting indices not yet visited; with three
            // sites where index 1 is deleted, index 0 is still read correctly next.
            for (int i = sites.Count - 1; i >= 0; i--)
            {
                var site = sites[i];
                if (site.DirtyType == DirtyType.Delete)
                {
                    site.Parent = null;
                    sites.RemoveAt(i);
                }
            }
            return this;
        }
    }
}
