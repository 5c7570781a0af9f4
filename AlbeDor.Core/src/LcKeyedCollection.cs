using System;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    /// <summary>
    /// LC集合抽象父类
    /// </summary>
    public abstract class LcKeyedCollection<TKey, TValue> : System.Collections.ObjectModel.KeyedCollection<TKey, TValue>, ILcCollection
    {
        /// <summary>
        /// When this returns a document it takes priority over the item's own Document for
        /// recording and events.
        /// </summary>
        public Func<LcDocument> DocumentGetter;
        /// <summary>
        /// 宿主对象
        /// </summary>
        public LcObject Host;
        /// <summary>
        /// 名称
        /// </summary>
        public string Name;
        /// <summary>
        /// 获取文档
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public LcDocument GetDocument(TValue item)
        {
            var doc = this.DocumentGetter?.Invoke();
            if (doc == null)
            {
                if (!(item is LcObject obj))
                    return null;
                doc = obj.Document;
            }
            return doc;
        }

        /// <summary>
        /// 设置文档录制器
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public IDocumentRecord GetRecord(LcDocument doc)
        {
            // Returns a recorder only while the document is recording; otherwise changes go
            // through without undo entries.
            return doc?.DocRecord?.IsJustRecording() == true ? doc.DocRecord : null;
        }
        /// <summary>
        /// 设置
        /// </summary>
        /// <param name="docGetter"></param>
        /// <param name="name"></param>
        /// <param name="host"></param>
        /// <returns></returns>
        public LcKeyedCollection<TKey, TValue> Set(Func<LcDocument> docGetter, string name, LcObject host = null)
        {
            this.DocumentGetter = docGetter;
            this.Name = name;
            this.Host = host;
            return this;
        }

        #region KeyedCollection

        /// <summary>
        /// Insert a item at specified index.
        /// </summary>
        protected override void InsertItem(int index, TValue item)
        {
            // The change is recorded before the insert runs so it can be rolled back. Any
            // exception rolls back the record and is then rethrown to the caller.
            var doc = this.GetDocument(item);
            var record = GetRecord(doc);
            record?.StartRecordChange();
            record?.RecordCollectionAddChange(this, index, item);
            try
            {
                this.OnInsertItemBefore(index, item);
                base.InsertItem(index, item);
                this.OnInsertItemAfter(index, item);
                record?.CommitRecordChange();
            }
            catch (Exception)
            {
                record?.RollBackRecordChange();
                throw;
            }
        }
        /// <summary>
        /// call before inserting a item at specified index.
        /// </summary>
        /// <param name="item"></param>
        protected virtual void OnInsertItemBefore(int idx, TValue item) {
            this.OnInsertEventHandleBefore(idx, item);
        }
        /// <summary>
        /// call after inserting a item at specified index.
        /// </summary>
        /// <param name="item"></param>
        protected virtual void OnInsertItemAfter(int idx, TValue item)
        {
            this.OnInsertEventHandleAfter(idx, item);
        }

        protected void OnInsertEventHandleBefore(int index, TValue item)
        {
            var doc = this.GetDocument(item);

            var fireObjectChanged = this.GetDocument(item)?.IsFireChangedEvent ?? false;

            // The args are kept in a field between the before and after handlers, so nested
            // changes on the same collection overwrite them.
            this._objChangedArgs = fireObjectChanged ? new ObjectChangedEventArgs()
            {
                RawTarget = item,
                Collection = this,
                Type = ObjectChangeType.Insert,
                Index = index
            } : null;

            // The closing ")" is part of the event name, so listeners that match on this name must
            // include it.
            this.Host?.OnPropertyChangedBefore(this.Name+ $":Insert[{index}])", null, item);//属性变化之前

            doc?.OnObjectChangedBefore(this._objChangedArgs);

            (item as LcObject)?.OnInsertBefore(this);

        }

        protected void OnInsertEventHandleAfter(int index, TValue item)
        {
            var obj = item as LcObject;

            var doc = this.GetDocument(item);

            obj?.OnInsertAfter(this);

            this.Host?.OnPropertyChangedAfter(this.Name + $":Insert[{index}])", null, item);//属性变化之后

            doc?.OnObjectChangedAfter(this._objChangedArgs);

            this._objChangedArgs = null;
        }
        /// <summary>
        /// Remove a item at a specified index.
        /// </summary>
        protected override void RemoveItem(int index)
        {
            // The removed item is read before the base removal so events and the undo record can
            // still refer to it.
            var raw = this.Items[index];
            var doc = this.GetDocument(raw);
            var record = GetRecord(doc);
            record?.StartRecordChange();
            record?.RecordCollectionRemoveChange(this, index, raw);
            try
            {
                this.OnRemoveItemBefore(index, raw);
                base.RemoveItem(index);
                this.OnRemoveItemAfter(index, raw);
                record?.CommitRecordChange();
            }
            catch (Exception)
            {
                record?.RollBackRecordChange();
            }
        }
        /// <summary>
        /// call before removing a item at a specified index.
        /// </summary>
        /// <param name="item"></param>
        protected virtual void OnRemoveItemBefore(int idx, TValue item) {
            this.OnRemoveEventHandleBefore(idx, item);
        }
        /// <summary>
        /// call after removing a item at a specified index.
        /// </summary>
        /// <param name="item"></param>
        protected virtual void OnRemoveItemAfter(int idx, TValue item)
        {
            this.OnRemoveEventHandleAfter(idx, item);
        }
        protected void OnRemoveEventHandleBefore(int index, TValue item)
        {
            var doc = this.GetDocument(item);

            var fireObjectChanged = this.GetDocument(item)?.IsFireChangedEvent ?? false;

            this._objChangedArgs = fireObjectChanged ? new ObjectChangedEventArgs()
            {
                RawTarget = item,
                Collection = this,
                Type = ObjectChangeType.Remove,
                Index = index
            } : null;

            this.Host?.OnPropertyChangedBefore(this.Name + $":Remove[{index}])", item, null);//属性变化之前


            doc?.OnObjectChangedBefore(this._objChangedArgs);

            (item as LcObject)?.OnRemoveBefore(this);

        }

        protected void OnRemoveEventHandleAfter(int index, TValue item)
        {
            var doc = this.GetDocument(item);
            (item as LcObject)?.OnRemoveAfter(this);

            this.Host?.OnPropertyChangedAfter(this.Name + $":Remove[{index}])", item, null);//属性变化之后

            doc?.OnObjectChangedAfter(this._objChangedArgs);

            this._objChangedArgs = null;
        }
        /// <summary>
        /// Set a item at a specified index position. Old item will be replaced by the new one or remove old item and insert a new one.
        /// </summary>
        protected override void SetItem(int index, TValue item)
        {
            // The document is looked up from the new item, not the one being replaced.
            var raw = this.Items[index];

            var doc = this.GetDocument(item);
            var record = GetRecord(doc);
            record?.StartRecordChange();
            record?.RecordCollectionSetChange(this, index, raw, item);
            try
            {
                this.OnSetItemBefore(index, item);
                base.SetItem(index, item);
                this.OnSetItemAfter(index, item);
                record?.CommitRecordChange();
            }
            catch (Exception)
            {
                record?.RollBackRecordChange();
                throw;
            }
        }
        protected ObjectChangedEventArgs _objChangedArgs;
        private TValue _setOldItem;
        /// <summary>
        /// call before setting a item at a specified index position. Old item will be replaced by the new one or remove old item and insert a new one.
        /// </summary>
        /// <param name="item"></param>
        protected virtual void OnSetItemBefore(int index, TValue item)
        {
            this.OnSetEventHandleBefore(index, item);
        }
        protected void OnSetEventHandleBefore(int index, TValue item)
        {
            var raw = this.Items[index];
            this._setOldItem = raw;
            var doc = this.GetDocument(item);

            // Unlike insert and remove, Set builds the event args whenever a document exists,
            // without checking IsFireChangedEvent.
            this._objChangedArgs = doc == null ? null : new ObjectChangedEventArgs()
            {
                RawTarget=item,
                OldRawTarget = raw,
                Collection= this,
                Type = ObjectChangeType.Set,
                Index = index
            };

            this.Host?.OnPropertyChangedBefore(this.Name + $":Set[{index}])", raw, item);//属性变化之前
            doc?.OnObjectChangedBefore(this._objChangedArgs);

            (raw as LcObject)?.OnRemoveBefore(this);
            (item as LcObject)?.OnInsertBefore(this);

        }
        /// <summary>
        /// call after setting a item at a specified index position. Old item will be replaced by the new one or remove old item and insert a new one.
        /// </summary>
        /// <param name="item"></param>
        protected virtual void OnSetItemAfter(int index, TValue item)
        {
            this.OnSetEventHandleAfter(index, item);
        }
        protected void OnSetEventHandleAfter(int index, TValue item)
        {
            // Once the base set has run, Items[index] already holds the new item, so raw is
            // the replaced item saved by the before handler.
            var raw = this._setOldItem;

            var doc = this.GetDocument(item);

            var obj = item as LcObject;
            var sobj = raw as LcObject;

            obj?.OnInsertAfter(this);
            sobj?.OnRemoveAfter(this);

            this.Host?.OnPropertyChangedAfter(this.Name + $":Set[{index}])", raw, item);//属性变化之后
            doc?.OnObjectChangedAfter(this._objChangedArgs);

            this._objChangedArgs = null;
        }
        #endregion
        #region ILcCollection
        /// <summary>
        /// Insert a item at specified index.
        /// </summary>
        /// <param name="itemIdx"></param>
        /// <param name="item"></param>
        public virtual object InsertLcItem(int itemIdx, object item)
        {
            // Throws InvalidCastException if item is not a TValue. Going through InsertItem means
            // the change is still recorded for undo.
            this.InsertItem(itemIdx, (TValue)item);
            return item;
        }
        /// <summary>
        /// Get a item at specified index.
        /// </summary>
        /// <param name="itemIdx"></param>
        public object LcItemAt(int itemIdx)
        {
            return this.Items[itemIdx];
        }
        /// <summary>
        /// Remove a item at a specified index.
        /// </summary>
        /// <param name="itemIdx"></param>
        public object RemoveLcItemAt(int itemIdx)
        {
            // The item is read before removal so it can be returned.
            var removed = this.LcItemAt(itemIdx);
            this.RemoveItem(itemIdx);
            return removed;
        }
        /// <summary>
        /// Set a item at a specified index position. Old item will be replaced by the new one or remove old item and insert a new one.
        /// </summary>
        /// <param name="itemIdx"></param>
        /// <param name="item"></param>
        /// <returns>replaced item</returns>
        public object SetLcItem(int itemIdx, object item)
        {
            this.SetItem(itemIdx, (TValue)item);
            return item;
        }
        #endregion
    }
}
