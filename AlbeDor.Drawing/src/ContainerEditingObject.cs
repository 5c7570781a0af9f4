/*
 * Edits the elements of an ElementSpace through clones. Init copies each element into this editing
 * set and sets the clone's Host to its source. AcceptChange writes the edits back: it removes
 * sources whose clone was deleted, copies changes into sources that survive, and inserts clones
 * that have no source. Change events are raised on the target before and after the write-back with
 * the old and new element lists. DiscardChange does nothing, and CheckExit always allows exit.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using System;
using System.Linq;

namespace AlbeDor.Drawing
{
    using System.Collections.Concurrent;
    public class ContainerEditingObject : ViewportEditingObject
    {
        public ContainerEditingObject(ViewportRuntime vportRt, LcObject host) : base(vportRt, host)
        {

        }

        public Vector2 OldCenter { get; set; }
        public ElementSpace Target
        {
            get { return Host as ElementSpace; }
            set
            {
                Host = value;
            }
        }

        /// <summary>
        /// Change events on this set are switched off while the clones are inserted and switched
        /// back on at the end. Each clone's own events are enabled before it is inserted.
        /// </summary>
        public override void Init()
        {
            if (Target == null) return;
            IsFireChangedEvent = false;
            foreach (var e in Target.Elements)
            {
                //拷贝出编辑显示对象
                var cloneE =e.Clone();
                cloneE.Host = e;
                cloneE.Initilize(cloneE.Document);
                cloneE.IsFireChangedEvent = true;
                InsertElement(cloneE);
            }
            IsFireChangedEvent = true;
        }

        public override bool CheckExit(out string msg)
        {
            msg = null;
            return true;
        }
        public override void DiscardChange()
        {

        }
        public override void AcceptChange()
        {
            // newE is a deferred LINQ query over Elements, so every enumeration by a listener
            // produces fresh clones.
            var oldE = Target.Elements;
            var newE = Elements.Select(n => n.Clone());
            Target.OnPropertyChangedBefore("Elements", oldE, newE);
            //变成原对象
            var removes = Target.Elements.Where(e => !Elements.Any(te => te.Host == e)).ToArray();
            foreach (var remove in removes)
            {
                Target.RemoveElement(remove);
            }
            foreach (var cloneE in Elements)
            {
                //将编辑对象的变动应用到原对象
                if (cloneE.Host != null && Target.Elements.Any(e => cloneE.Host == e))
                {
                    cloneE.Host.Copy(cloneE);
                    cloneE.Host.DirtyType = DirtyType.Change;
                    cloneE.Host.ResetBoundingBox();
                    cloneE.Host.OnPropertyChangedAfter("", null, null);
                }//新增的对象
                else
                {
                    // Otherwise the clone has no live source. It is re-linked to a new copy, which
                    // is inserted into the target unless IsBaseElement is set, so a later accept
                    // finds the copy and updates it instead of adding another.
                    var newCopyE = cloneE.Clone();
                    cloneE.Host = newCopyE;
                    //不是基本图素、已经添加的，就需着色
                    if (!Target.Elements.Contains(newCopyE) && !newCopyE.IsBaseElement)
                    {
                        newCopyE.FromDictionary(cloneE.ToDictionary());
                        newCopyE.Initilize(Target.Document);
                        Target.InsertElement(newCopyE);
                    }
                }
            }
            Target.DirtyType = DirtyType.Change;
            Target.ResetBoundingBox();
            VportRt?.ClearElementGrips();
            Target.OnPropertyChangedAfter("Elements", oldE, newE);
        }

        public override void Dispose()
        {
            Target = null;
            Initilize(null);
            base.Clear(); 
        }
    }
}
