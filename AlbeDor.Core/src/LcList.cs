/*
 * Provides a Collection<T> whose insert, remove, set and clear paths record each change on the
 * document's DocRecord while it is just recording. They also notify the host object, the document
 * and the item before and after the change. Add, RemoveAt, indexer set, the range helpers and the
 * ILcCollection methods all end in the InsertItem, RemoveItem or SetItem override. Each of these
 * starts a record change, calls the Before hook, changes the list, calls the After hook and
 * commits; on failure it rolls back and rethrows. The shared _objChangedArgs field carries event
 * data from each Before handler to its After handler, and subclasses hook in by overriding the
 * OnXxxItemBefore/After methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AlbeDor.Core
{
    //类型列表，为了实现内存与数据库自动同步，需继承此类
    public class LcList<T> : Collection<T>, ILcCollection
    {
        /// <summary>
        /// Fires once per inserted item, after the commit, and not when the insert throws.
        /// </summary>
        public event Action ItemAdded;

        public LcList()
        {
        }

        #region Document
        public Func<LcDocument> DocumentGetter;

        /// <summary>
        /// 得到当前文档
        /// </summary>
        public LcDocument GetDocument(T item)
        {
            // Falls back in order: the DocumentGetter result, then the item's Document if it is an
            // LcObject, then Host's Document. Paths that pass default(T) can only get the document
            // from the getter or the host.
            return DocumentGetter?.Invoke() ?? (item as LcObject)?.Document ?? Host?.Document;
        }
        #endregion

        #region Host
        public LcObject Host;
        public Type TType = typeof(T);
        private static Type LcObjectType = typeof(LcObject);
        public string Name;
        public int Length { get { return this.Count; } }

        /// <summary>
        /// Returns this so setup chains onto construction. Name becomes the prefix of the property
        /// names sent to Host, such as "Name:Insert[2]".
        /// </summary>
        public LcList<T> Set(Func<LcDocument> docGetter, string name, LcObject host = null)
        {
            DocumentGetter = docGetter;
            Name = name;
            Host = host;
            return this;
        }
        #endregion

        /// <summary>
        /// Each new item goes through its own Push, so each is a separate range insert. Contains
        /// uses default equality and sees items pushed earlier in the same call, so [a, a] on an
        /// empty list adds one a.
        /// </summary>
        public LcList<T> PushNoRepeat(params T[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (!this.Contains(items[i])) 
                {
                    Push(items[i]);
                }
            }
            return this;
        }

    

        /// <summary>
        /// Returns the first match in list order, or default(T) when none matches. For value types,
        /// that result cannot be told apart from a matching default item.
        /// </summary>
        public T Find(Func<T, bool> func)
        {
            foreach (var item in this)
            {
                if(func(item))
                {
                    return item;
                }
            }
            return default(T);
        }

        #region Record Utils
        public IDocumentRecord GetRecord(LcDocument doc)
        {
            // Recording is active only when the document has a DocRecord whose IsJustRecording()
            // returns true. Otherwise, null turns every recording call below into a no-op through
            // ?..
            return doc?.DocRecord?.IsJustRecording() == true ? doc.DocRecord : null;
        }
        #endregion

        #region Basic Functions
        public void AddRange(IEnumerable<T> items)
        {
            InsertRange(this.Count, items);
        }
        /// <summary>
        /// The document comes from the first item only. A lazy sequence is enumerated by Count(),
        /// ElementAt(0) and ToArray(), so it can run up to three times. One outer Start/Commit pair
        /// brackets the per-item InsertItem calls, each of which records its own change; a throw
        /// rolls back the outer record and rethrows.
        /// </summary>
        public void InsertRange(int index, IEnumerable<T> items)
        {
            if (items.Count() == 0)
            {
                return;
            }
            var doc = GetDocument(items.ElementAt(0));
            var actionRecord = GetRecord(doc);
            actionRecord?.StartRecordChange();
            try
            {
                var itemArray= items.ToArray();
                for (int i = 0; i < itemArray.Length; i++)
                {
                    // index + i keeps input order: inserting [a, b] at 2 puts a at 2 and b at 3.
                    this.InsertItem(index + i, itemArray.ElementAt(i));
                }
                actionRecord?.CommitRecordChange();
            }
            catch
            {
                actionRecord?.RollBackRecordChange();
                throw;
            }
        }
        public void RemoveRange(int index, int count)
        {
            // A count of 1 goes straight to RemoveAt without an outer record bracket. Larger
            // counts look up the document with default(T), so only DocumentGetter or Host can
            // supply it.
            if (count <= 0)
            {
                return;
            }
            else if (count == 1)
            {
                this.RemoveAt(index);
                return;
            }
            T item = default(T);
            var doc = GetDocument(item);
            var actionRecord = GetRecord(doc);
            actionRecord?.StartRecordChange();
            try
            {
                // Removing from the end keeps lower indices valid: index 2 with count 3 removes
                // items 4, 3 and then 2.
                for (int i = index + count - 1; i >= index; i--)
                {
                    this.RemoveAt(i);
                }
                actionRecord?.CommitRecordChange();
            }
            catch
            {
                actionRecord?.RollBackRecordChange();
                throw;
            }
        }
        public void ForEach(Action<T> itemProcess)
        {
            if (itemProcess == null)
            {
                return;
            }
            // Count is read on every pass, so items the callback adds are visited too. Removals
            // shift later items and can cause one to be skipped.
            for (int i = 0; i < Count; i++)
            {
                itemProcess(this[i]);
            }
        }

        public void Push(params T[] items)
        {
            this.AddRange(items);
        }
        public T Pop()
        {
            // Last() throws InvalidOperationException on an empty list. The removal goes through
            // RemoveItem, so it is recorded and notified like any other remove.
            var item = this.Last();
            var cnt = this.Count - 1;
            this.RemoveAt(cnt);
            return item;
        }
        #endregion

        #region ILcCollection 
        /// <summary>
        /// The cast to T throws InvalidCastException for a wrong type before anything is recorded;
        /// otherwise the insert takes the recording InsertItem path.
        /// </summary>
        public virtual object InsertLcItem(int itemIdx, object item)
        {
            this.InsertItem(itemIdx, (T)item);
            return item;
        }
        public object LcItemAt(int itemIdx)
        {
            // Reads the backing list directly, with no notifications.
            return this.Items[itemIdx];
        }
        public object RemoveLcItemAt(int itemIdx)
        {
            var item = this.LcItemAt(itemIdx);
            this.RemoveAt(itemIdx);
            return item;
        }

        /// <summary>
        /// The base copy is shallow: a new LcList with the same item references or values and no
        /// DocumentGetter, Name or Host.
        /// </summary>
        public virtual LcList<T> Clone()
        {
            return this.CloneCollectionCore();
        }
        protected virtual LcList<T> CloneCollectionCore()
        {
            return this.ToLcList();
        }

        public object SetLcItem(int itemIdx, object item)
        {
            this.SetItem(itemIdx, (T)item);
            return item;
        }
        #endregion

        #region Insert
        protected override void InsertItem(int index, T item)
        {
            var doc = GetDocument(item);
            var actionRecord = GetRecord(doc);
            actionRecord?.StartRecordChange();
            // The add is recorded before the hooks and the base insert run, so a failure in any of
            // them reaches the rollback with the add already recorded.
            actionRecord?.RecordCollectionAddChange(this, index, item);

            try
            {
                OnInsertItemBefore(index, item);
                base.InsertItem(index, item);
                OnInsertItemAfter(index, item);

                actionRecord?.CommitRecordChange();
                ItemAdded?.Invoke();
            }
            catch (Exception)
            {
                actionRecord?.RollBackRecordChange();
                throw;
            }
        }

        #region OnInsert

        protected virtual void OnInsertItemBefore(int idx, T item)
        {
            OnInsertEventHandleBefore(idx, item);
        }
        protected virtual void OnInsertItemAfter(int idx, T item)
        {
            OnInsertEventHandleAfter(idx, item);
        }

        protected void OnInsertEventHandleBefore(int index, T item)
        {
            var doc = GetDocument(item);
            // Event args are built only when the document has IsFireChangedEvent set. Otherwise
            // the document still gets OnObjectChangedBefore, but with null.
            bool fireDocEvent = GetDocument(item)?.IsFireChangedEvent ?? false;
            _objChangedArgs = fireDocEvent ? new ObjectChangedEventArgs()
            {
                RawTarget = item,
                Collection = this,
                Type = ObjectChangeType.Insert,
                Index = index
            } : null;
       

            // The Before order is host, document, then item, and the After handler runs item,
            // host, then document. The host gets an old value of null and a new value of item,
            // under a name such as "Shapes:Insert[3]" for Name "Shapes" and index 3.
            Host?.OnPropertyChangedBefore(Name + $":Insert[{index}]", null, item);
            doc?.OnObjectChangedBefore(_objChangedArgs);
            (item as LcObject)?.OnInsertBefore(this);
        }

        protected void OnInsertEventHandleAfter(int index, T item)
        {
            var doc = GetDocument(item);

            (item as LcObject)?.OnInsertAfter(this);
            Host?.OnPropertyChangedAfter(Name + $":Insert[{index}]", null, item);
            doc?.OnObjectChangedAfter(_objChangedArgs);
            // Cleared so this change's args are not carried into the next one.
            _objChangedArgs = null;
        }
        #endregion
        #endregion

        #region Remove

        /// <summary>
        /// Shared by every Before/After pair of insert, remove and set. A collection change made
        /// from inside a handler replaces it before the outer After handler reads it.
        /// </summary>
        protected ObjectChangedEventArgs _objChangedArgs;

        protected override void RemoveItem(int index)
        {
            // Captured before the base removal so the record and the After hooks still get the
            // removed item.
            var item = this.Items[index];
            var doc = GetDocument(item);
            var actionRecord = GetRecord(doc);

            actionRecord?.StartRecordChange();
            actionRecord?.RecordCollectionRemoveChange(this, index, item);
            try
            {
                OnRemoveItemBefore(index, item);
                base.RemoveItem(index);
                OnRemoveItemAfter(index, item);

                actionRecord?.CommitRecordChange();
            }
            catch (Exception)
            {
                actionRecord?.RollBackRecordChange();
                throw;
            }
        }

        #region OnRemove
        protected virtual void OnRemoveItemBefore(int idx, T item)
        {
            OnRemoveEventHandleBefore(idx, item);
        }
        protected virtual void OnRemoveItemAfter(int idx, T item)
        {
            OnRemoveEventHandleAfter(idx, item);
        }

        protected void OnRemoveEventHandleBefore(int index, T item)
        {
            var doc = GetDocument(item);
            bool fireDocEvent = GetDocument(item)?.IsFireChangedEvent ?? false;
            _objChangedArgs = fireDocEvent ? new ObjectChangedEventArgs()
            {
                RawTarget = item,
                Collection = this,
                Type = ObjectChangeType.Remove,
                Index = index
            } : null;
            // The old value is the removed item and the new value is null, mirroring insert.
            Host?.OnPropertyChangedBefore(Name + $":Remove[{index}]", item, null);
            doc?.OnObjectChangedBefore(_objChangedArgs);
            (item as LcObject)?.OnRemoveBefore(this);
        }
        protected void OnRemoveEventHandleAfter(int index, T item)
        {
            var doc = GetDocument(item);
            (item as LcObject)?.OnRemoveAfter(this);

            Host?.OnPropertyChangedAfter(Name + $":Remove[{index}]", item, null);
            doc?.OnObjectChangedAfter(_objChangedArgs);
            _objChangedArgs = null;
        }
        #endregion
        #endregion

        #region Set
        private T _setOldItem;

        protected override void SetItem(int index, T item)
        {
            var oldItem = this.Items[index];
            _setOldItem = oldItem;
            // The document is resolved from the new item, not from the one being replaced.
            var doc = GetDocument(item);
            var actionRecord = GetRecord(doc);

            actionRecord?.StartRecordChange();
            actionRecord?.RecordCollectionSetChange(this, index, oldItem, item);
            try
            {
                OnSetItemBefore(index, item);
                base.SetItem(index, item);
                OnSetItemAfter(index, item);

                actionRecord?.CommitRecordChange();
            }
            catch (Exception)
            {
                actionRecord?.RollBackRecordChange();
                throw;
            }
        }
        #region OnSet

        protected virtual void OnSetItemBefore(int index, T item)
        {
            OnSetEventHandleBefore(index, item);
        }
        protected void OnSetEventHandleBefore(int index, T item)
        {
            var oldItem = this.Items[index];
            var doc = GetDocument(item);
            bool fireDocEvent = GetDocument(item)?.IsFireChangedEvent ?? false;
            _objChangedArgs = fireDocEvent ? new ObjectChangedEventArgs()
            {
                RawTarget = item,
                OldRawTarget = oldItem,
                Collection = this,
                Type = ObjectChangeType.Set,
                Index = index
            } : null;
            Host?.OnPropertyChangedBefore(Name + $":Set[{index}]", oldItem, item);
            doc?.OnObjectChangedBefore(_objChangedArgs);
            (oldItem as LcObject)?.OnRemoveBefore(this);
            (item as LcObject)?.OnInsertBefore(this);
        }
        protected virtual void OnSetItemAfter(int index, T item)
        {
            OnSetEventHandleAfter(index, item);
        }
        protected void OnSetEventHandleAfter(int index, T item)
        {
            // Called after base.SetItem, so the replaced item is taken from the value kept by SetItem.
            var oldItem = _setOldItem;
            var doc = GetDocument(item);
            var newLcItem = item as LcObject;
            var oldLcItem = oldItem as LcObject;

            // After reverses the Before item pair: the new item's OnInsertAfter runs first, then
            // the old item's OnRemoveAfter.
            newLcItem?.OnInsertAfter(this);
            oldLcItem?.OnRemoveAfter(this);

            Host?.OnPropertyChangedAfter(Name + $":Set[{index}]", oldItem, item);
            doc?.OnObjectChangedAfter(_objChangedArgs);
            _objChangedArgs = null;
        }
        #endregion
        #endregion

        #region Clear
        protected override void ClearItems()
        {
            // With recording active, each item is removed from the end through RemoveAt, so every
            // removal is recorded and notified. Without recording, base.ClearItems empties the
            // list with no hooks and no host or document calls.
            var doc = GetDocument(default(T));
            var actionRecord = GetRecord(doc);

            if (actionRecord != null)
            {
            
                actionRecord?.StartRecordChange();
                try
                {
                    for (int i = this.Items.Count - 1; i >= 0; i--)
                    {
                        this.RemoveAt(i);
                    }
                    actionRecord?.CommitRecordChange();
                }
                catch (Exception)
                {
                    // The exception is not rethrown, so Clear returns normally after the rollback.
                    actionRecord?.RollBackRecordChange();
                }
            }
            else
            {
                base.ClearItems();
            }
        }

       
        #endregion

    }

    public static class LcListEx
    {
        public static LcList<T> ToLcList<T>(this IEnumerable<T> enumes)
        {
            // Built through Add, so each element passes through InsertItem and raises ItemAdded.
            // The new list has no getter or host, so its document can come only from the items.
            var list = new LcList<T>();
            foreach (var t in enumes)
            {
                list.Add(t);
            }
            return list;
        }

        public static LcListCurve ToLcListCurve(this IEnumerable<MathLib.Curve2d> enumes)
        {
            // The returned list has no polyline getter, so its refresh calls do nothing until
            // SetPolylineGetter is called.
            var list = new LcListCurve();
            foreach (var t in enumes)
            {
                list.Add(t);
            }
            return list;
        }

    }
}
