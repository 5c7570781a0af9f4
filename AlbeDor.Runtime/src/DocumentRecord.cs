/*
 * Keeps the undo and redo history of one document and mirrors some edits to a sync client. Callers
 * open an action with BeginActionRecord and close it with EndActionRecord. Inside an action,
 * StartRecordChange and CommitRecordChange (or RollBackRecordChange) bracket nested scopes. Each
 * Record* call appends a change to a shared trace, and the outermost commit moves that trace into
 * the open action as one change or a group. Closed actions sit on undo and redo stacks of
 * ActionRecord objects, which restore points also use. Edits to model-space collections and
 * component instances are written as JSON and pushed to the per-document client in
 * DocumentRuntime.SyncClientDict.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime.SyncClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace AlbeDor.Runtime
{
    public class DocumentRecord : IDocumentRecord
    {
        /// <summary>
        /// The action opened by BeginActionRecord, or null when no action is open.
        /// CommitRecordChange pushes into it with ?., so changes committed while it is null are
        /// thrown away.
        /// </summary>
        ActionRecord _currActionRecord;

        /// <summary>
        /// Flag set built with |= and cleared with &amp;=~. Undo, Redo and IsJustRecording compare
        /// it against exact combinations, so any extra flag changes what they do.
        /// </summary>
        public DocumentRecordState State { get; set; }

        /// <summary>
        /// 这个属性变化了，改变数据库
        /// </summary>
        private void object_PropertyChangedAfter(object sender, PropertyChangedEventArgs e)
        {
            // Attached by RecordPropertyChange to objects that are not component instances. When
            // it fires it writes every property of the object into one JSON object and pushes it
            // under the document's Uuid. It then detaches itself, so it pushes once per recorded
            // change until it is attached again.
            if (sender is LcObject)
            {
                var item = (LcObject)sender;
                SyncClientImpl sync;
                // Gets the sync client for this object's document, creating and registering one if
                // the dictionary has none.
                if (!DocumentRuntime.SyncClientDict.ContainsKey(item.Document))
                {
                    //文档是否打开了
                    sync = new SyncClientImpl();
                    sync.InitConnection(item.Document);
                    DocumentRuntime.SyncClientDict[item.Document] = sync;
                }
                else
                {
                    sync = DocumentRuntime.SyncClientDict[item.Document];
                }
                using (var stream = new MemoryStream())
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions
                {
                    Indented = true
                }))
                {
                    var props = item.ToDictionary();
                    writer.WriteStartObject();
                    // ToDictionary may return null, and then the pushed message is an empty JSON
                    // object.
                    if (props != null)
                    {
                        foreach (var prop in props)
                        {
                            writer.WritePropertyObject(prop.Key, prop.Value, SaveManager.Soptions);
                        }
                    }
                    writer.WriteEndObject();
                    writer.Flush();
                    // The writer was flushed just before, so the stream holds the complete UTF-8
                    // bytes of the object at this point.
                    var res = Encoding.UTF8.GetString(stream.ToArray());
                    sync.Push(item.Document.Uuid.ToString(), res);
                    item.PropertyChangedAfter -= object_PropertyChangedAfter;
                }
            }
        }

        /// <summary>
        /// Finished actions. Undo moves them to _toRedoRecords and Redo moves them back, so each
        /// action sits on exactly one of the two stacks.
        /// </summary>
        Stack<ActionRecord> _toUndoRecords = new Stack<ActionRecord>();
        Stack<ActionRecord> _toRedoRecords = new Stack<ActionRecord>();
        /// <summary>
        /// Flat list of the changes recorded in the current scopes, oldest first. Nested scopes
        /// share it and are told apart only by the start indices in _recordingDepthIdx.
        /// </summary>
        ListEx<RecordChange> _currRecordTrace = new ListEx<RecordChange>();
        /// <summary>
        /// One entry per open StartRecordChange, holding the trace length when that scope began.
        /// Its count is the nesting depth.
        /// </summary>
        Stack<int> _recordingDepthIdx = new Stack<int>();
        object _syncLock = new object();

        /// <summary>
        /// Sets State to exactly ActionRecording, which clears any other flags. An action that is
        /// already open is replaced without being saved.
        /// </summary>
        public void BeginActionRecord(string name)
        {
            lock (_syncLock)
            {
                State = DocumentRecordState.ActionRecording;
                _currActionRecord = new ActionRecord(name);
            }
        }

        public void EndActionRecord()
        {
            lock (_syncLock)
            {
                // Only an action that holds changes, done or undone, is kept. An empty one is
                // dropped and leaves the redo history as it was.
                if (_currActionRecord?.HasRecords == true)
                {
                    _toUndoRecords.Push(_currActionRecord);
                    // A new action makes the old redo branch unreachable, so that branch is
                    // discarded.
                    _toRedoRecords.Clear();
                }
                _currActionRecord = null;
                State = DocumentRecordState.None;
            }
        }

        /// <summary>
        /// Returns this so the call can be chained. For example, the first scope pushes 0, and if
        /// two changes follow, a nested scope pushes 2, which marks where its own changes begin.
        /// </summary>
        public IDocumentRecord StartRecordChange()
        {
            lock (_syncLock)
            {
                State |= DocumentRecordState.ChangeRecording;
                _recordingDepthIdx.Push(_currRecordTrace.Length);
            }
            return this;
        }

        public void RecordPropertyChange(LcObject host, int propId, object oldPropVal, object newPropVal)
        {
            lock (_syncLock)
            {
                // The change is always added to the trace. The sync steps below run only when the
                // document has a file path and already has a registered sync client.
                PropertyRecordChange propRecord = new PropertyRecordChange(host, propId, oldPropVal, newPropVal);
                _currRecordTrace.Push(propRecord);
                if (host.Document.FilePath != null)
                {
                    if (host.Document.FilePath != null && DocumentRuntime.SyncClientDict.ContainsKey(host.Document))
                    {
                        // Component instances push only the changed property, and only for the two
                        // property ids in the switch. Any other object gets the handler, which
                        // pushes the whole object once its property change has been applied.
                        if (host is LcComponentInstance)
                        {
                            switch (propId)
                            {
                                case 10901:
                                case 10903:
                                    LcComponentInstance LcComponentInstance = (LcComponentInstance)host;
                                    SyncClientImpl sync;
                                    if (!DocumentRuntime.SyncClientDict.ContainsKey(host.Document))
                                    {
                                        //文档是否打开了
                                        sync = new SyncClientImpl();
                                        sync.InitConnection(host.Document);
                                        DocumentRuntime.SyncClientDict[host.Document] = sync;
                                    }
                                    else
                                    {
                                        sync = DocumentRuntime.SyncClientDict[host.Document];
                                    }
                                    using (var stream = new MemoryStream())
                                    using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions
                                    {
                                        Indented = true
                                    }))
                                    {
                                        // The message has the shape {Id, PropId, Props}, with the
                                        // new value converted by ToPropertyObject.
                                        var props = newPropVal.ToPropertyObject();
                                        writer.WriteStartObject();
                                        writer.WriteIdProperty("Id", host.Id);
                                        writer.WriteIdProperty("PropId", propId);
                                        writer.WritePropertyObject("Props", props, SaveManager.Soptions);
                                        writer.WriteEndObject();
                                        writer.Flush();
                                        var res = Encoding.UTF8.GetString(stream.ToArray());
                                        sync.Push(host.Document.Uuid.ToString(), res);
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            // The -= before the += keeps the object to one subscription of this
                            // handler, however many of its changes are recorded before it fires.
                            host.PropertyChangedAfter -= object_PropertyChangedAfter;
                            host.PropertyChangedAfter += object_PropertyChangedAfter;
                        }
                    }
                }
            }
        }

        public void RecordPropertyChange(LcDocument host, int propId, object oldPropVal, object newPropVal)
        {
            lock (_syncLock)
            {
                // Document-level properties go into the trace for undo only. Nothing is pushed to
                // the sync client.
                var propRecord = new DocPropertyReocrdChange(host, propId, oldPropVal, newPropVal);
                _currRecordTrace.Push(propRecord);
            }
        }

        /// <summary>
        /// Records an insertion at idx. For the model space it also pushes a message whose target
        /// id, index and action type "ACSAdd" sit in the same JSON object as the inserted item's
        /// properties.
        /// </summary>
        public void RecordCollectionAddChange(ILcCollection collection, int idx, object item)
        {
            lock (_syncLock)
            {
                var collRecord = new CollectionRecordChange(
                        collection, idx, item, CollectionRecordChange.CollectionChangeType.Add);
                _currRecordTrace.Push(collRecord);
                if (collection is LcModelSpace)
                {
                    var LcModelSpace = collection as LcModelSpace;
                    if (LcModelSpace.Document.FilePath != null && DocumentRuntime.SyncClientDict.ContainsKey(LcModelSpace.Document))
                    {
                        SyncClientImpl sync;
                        if (!DocumentRuntime.SyncClientDict.ContainsKey(LcModelSpace.Document))
                        {
                            //文档是否打开了
                            sync = new SyncClientImpl();
                            sync.InitConnection(LcModelSpace.Document);
                            DocumentRuntime.SyncClientDict[LcModelSpace.Document] = sync;
                        }
                        else
                        {
                            sync = DocumentRuntime.SyncClientDict[LcModelSpace.Document];
                        }
                        using (var stream = new MemoryStream())
                        using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions
                        {
                            Indented = true
                        }))
                        {
                            // The item is assumed to be an LcObject here, and its properties are
                            // written flat beside the ACS keys rather than nested.
                            var props = (item as LcObject).ToDictionary();
                            writer.WriteStartObject();
                            writer.WriteIdProperty("ACSTargetID", LcModelSpace.Id);
                            writer.WriteIdProperty("ACSTargetIndex", idx);
                            writer.WriteStringProperty("ACSActionType", "ACSAdd");
                            foreach (var prop in props)
                            {
                                writer.WritePropertyObject(prop.Key, prop.Value, SaveManager.Soptions);
                            }
                            writer.WriteEndObject();
                            writer.Flush();
                            var res = Encoding.UTF8.GetString(stream.ToArray());
                            sync.Push(LcModelSpace.Document.Uuid.ToString(), res);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The mirror of RecordCollectionAddChange. Item is the element that was removed, so Undo
        /// can insert it again at idx. The pushed message carries the action type "ACSRemove".
        /// </summary>
        public void RecordCollectionRemoveChange(ILcCollection collection, int idx, object item)
        {
            lock (_syncLock)
            {
                var collRecord = new CollectionRecordChange(
                   collection, idx, item, CollectionRecordChange.CollectionChangeType.Remove);
                _currRecordTrace.Push(collRecord);
                //更新文件中记录
                if (collection is LcModelSpace)
                {
                    var LcModelSpace = collection as LcModelSpace;
                    if (LcModelSpace.Document.FilePath != null && DocumentRuntime.SyncClientDict.ContainsKey(LcModelSpace.Document))
                    {
                        SyncClientImpl sync;
                        if (!DocumentRuntime.SyncClientDict.ContainsKey(LcModelSpace.Document))
                        {
                            //文档是否打开了
                            sync = new SyncClientImpl();
                            sync.InitConnection(LcModelSpace.Document);
                            DocumentRuntime.SyncClientDict[LcModelSpace.Document] = sync;
                        }
                        else
                        {
                            sync = DocumentRuntime.SyncClientDict[LcModelSpace.Document];
                        }
                        using (var stream = new MemoryStream())
                        using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions
                        {
                            Indented = true
                        }))
                        {
                            var props = (item as LcObject).ToDictionary();
                            writer.WriteStartObject();
                            writer.WriteIdProperty("ACSTargetID", LcModelSpace.Id);
                            writer.WriteIdProperty("ACSTargetIndex", idx);
                            writer.WriteStringProperty("ACSActionType", "ACSRemove");
                            foreach (var prop in props)
                            {
                                writer.WritePropertyObject(prop.Key, prop.Value, SaveManager.Soptions);
                            }
                            writer.WriteEndObject();
                            writer.Flush();
                            var res = Encoding.UTF8.GetString(stream.ToArray());
                            sync.Push(LcModelSpace.Document.Uuid.ToString(), res);
                        }
                    }
                }
            }
        }


        public void RecordCollectionSetChange(ILcCollection collection, int idx, object olditem, object newItem)
        {
            lock (_syncLock)
            {
                // Item keeps the old element for Undo and Item2 the new one for Redo. Replacements
                // are not pushed to the sync client.
                var collRecord = new CollectionRecordChange(
                    collection, idx, olditem, CollectionRecordChange.CollectionChangeType.Set);
                collRecord.Item2 = newItem;
                _currRecordTrace.Push(collRecord);
            }
        }

        /// <summary>
        /// Only the commit that closes the outermost scope moves the trace into the action. An
        /// inner commit just pops its index and leaves its changes for the outer scope. Example:
        /// outer scope, two changes, inner scope, one change, inner commit (depth 1, nothing
        /// moved), outer commit (depth 0, a group of 3).
        /// </summary>
        public void CommitRecordChange()
        {
            lock (_syncLock)
            {
                if (_recordingDepthIdx.Count > 0)
                {
                    _recordingDepthIdx.Pop();
                    if (_recordingDepthIdx.Count == 0)
                    {
                        // 记录改变
                        if (_currRecordTrace.Length > 1)
                        {
                            RecordChangeGrp changeGrp = new RecordChangeGrp(_currRecordTrace.ToArray());
                            _currActionRecord?.Push(changeGrp);
                        }
                        else if (_currRecordTrace.Length == 1)
                        {
                            _currActionRecord?.Push(_currRecordTrace[0]);
                        }
                        _currRecordTrace.Clear();
                        State &= ~DocumentRecordState.ChangeRecording;
                    }
                }
                else //不应该发生,以防万一
                {
                    // A commit with no open scope still empties the trace and clears the flag, so
                    // stray changes cannot leak into a later commit.
                    _currRecordTrace.Clear();
                    State &= ~DocumentRecordState.ChangeRecording;
                }
            }
        }

        /// <summary>
        /// Undoes and discards only the changes of the innermost scope. Example: start index 2 and
        /// trace length 5 undo items 4, 3 and 2 in that order. Items 0 and 1 stay for the enclosing
        /// scope to commit or roll back.
        /// </summary>
        public void RollBackRecordChange()
        {
            lock (_syncLock)
            {
                // 回滚
                if (_recordingDepthIdx.Count > 0)
                {
                    var idx = _recordingDepthIdx.Pop();
                    for (int i = _currRecordTrace.Length - 1; i >= idx; i--)
                    {
                        var recordChange = _currRecordTrace[i];
                        _currRecordTrace.RemoveAt(i);
                        recordChange.Undo();
                    }
                }
                // The ChangeRecording flag stays set while any outer scope is still open.
                if (_recordingDepthIdx.Count == 0)
                {
                    State &= ~DocumentRecordState.ChangeRecording;
                }
            }
        }

        /// <summary>
        /// With no action open, this reverts the whole last action. While an action is open it
        /// reverts only the last change inside it. Any other state, such as an open change scope or
        /// an undo already running, does nothing.
        /// </summary>
        public void Undo()
        {
            void UndoAction()
            {
                if (_toUndoRecords.Count > 0)
                {
                    var record = _toUndoRecords.Pop();
                    try
                    {
                        record.Undo();
                    }
                    finally
                    {
                        // In finally, so the action moves to the redo stack even if its Undo
                        // throws partway.
                        _toRedoRecords.Push(record);
                    }
                }
            }
            lock (_syncLock)
            {
                // Saved before the Undoing flag is added, so the switch below sees the state the
                // caller was in.
                var st = State;
                State |= DocumentRecordState.Undoing;
                try
                {
                    switch (st)
                    {
                        case DocumentRecordState.None:
                            UndoAction();
                            break;
                        case DocumentRecordState.ActionRecording:
                            _currActionRecord.UndoItem();
                            break;
                    }
                }
                finally
                {
                    // Clears only the flag this call set, leaving the other flags as they were on
                    // entry.
                    if (State.HasFlag(DocumentRecordState.Undoing))
                    {
                        State &= ~DocumentRecordState.Undoing;
                    }
                }
            }
        }

        /// <summary>
        /// Symmetric to Undo. It replays the last undone action, or with an action open, the last
        /// undone change inside it.
        /// </summary>
        public void Redo()
        {
            void RedoAction()
            {
                if (_toRedoRecords.Count > 0)
                {
                    var record = _toRedoRecords.Pop();
                    try
                    {
                        record.Redo();
                    }
                    finally
                    {
                        // In finally, so a failing Redo still leaves the action back on the undo
                        // stack.
                        _toUndoRecords.Push(record);
                    }
                }
            }

            lock (_syncLock)
            {
                var st = State;
                State |= DocumentRecordState.Redoing;
                try
                {
                    switch (st)
                    {
                        case DocumentRecordState.None:
                            RedoAction();
                            break;
                        case DocumentRecordState.ActionRecording:
                            _currActionRecord.RedoItem();
                            break;
                    }
                }
                finally
                {
                    if (State.HasFlag(DocumentRecordState.Redoing))
                    {
                        State &= ~DocumentRecordState.Redoing;
                    }
                }
            }
        }

        public bool IsJustRecording()
        {
            lock (_syncLock)
            {
                // True when an action is open, whether or not a change scope is open. Any Undoing
                // or Redoing flag makes it false.
                return State == DocumentRecordState.ActionRecording || State == (DocumentRecordState.ActionRecording | DocumentRecordState.ChangeRecording);
            }
        }

        public IRecordRestorePoint CreateRestorePoint(string name)
        {
            lock (_syncLock)
            {
                // A point taken inside an action could not name a finished action, so this is
                // refused.
                if (_currActionRecord != null)
                {
                    throw new ArgumentOutOfRangeException("Canot Create restore point in Action");
                }
                if (_toUndoRecords.Count > 0)
                {
                    // The point remembers the newest finished action by reference. A null
                    // reference means the point is the empty history.
                    return new DocumentRecordRestorePoint(this, name, _toUndoRecords.Peek());
                }
                else
                {
                    return new DocumentRecordRestorePoint(this, name, null);
                }
            }
        }

        /// <summary>
        /// Takes no lock itself, because every step it calls locks on its own.
        /// </summary>
        internal void RestoreFromRestorePoint(DocumentRecordRestorePoint restorePoint)
        {
            if (restorePoint == null)
            {
                throw new ArgumentNullException("restorePoint");
            }

            //先停止当前可能的记录
            RollBackRecordChange();
            EndActionRecord();

            if (restorePoint.LastActionRecord == null)
            {
                // With no remembered action, every finished action is undone. Each one goes to the
                // redo stack, so the restore can still be redone.
                while (_toUndoRecords.Count > 0)
                {
                    Undo();
                }
            }
            else
            {
                // If the remembered action has been undone already, it sits on the redo stack, not
                // the undo stack, and the point is rejected.
                if (_toUndoRecords.Contains(restorePoint.LastActionRecord))
                {
                    while (_toUndoRecords.Count > 0)
                    {
                        // Stops with the remembered action still applied, so the document returns
                        // to the state it had when the point was taken.
                        if (_toUndoRecords.Peek() == restorePoint.LastActionRecord)
                        {
                            break;
                        }
                        Undo();
                    }
                }
                else
                {
                    throw new ArgumentOutOfRangeException("The restore point does not match the current state of the document record.");
                }
            }


            // Any open action was already closed above; the field is left cleared here.
            _currActionRecord = null;
        }
    }

    public class DocumentRecordRestorePoint : IRecordRestorePoint
    {
        readonly DocumentRecord _record;
        readonly string _name;
        readonly DateTime _time;
        /// <summary>
        /// Top of the undo stack when the point was made, or null for an empty history. It is
        /// compared by reference.
        /// </summary>
        internal ActionRecord LastActionRecord;

        internal DocumentRecordRestorePoint(DocumentRecord record, string name, ActionRecord lastActionRecord)
        {
            _record = record;
            _name = name;
            LastActionRecord = lastActionRecord;
            // Local clock time at creation, exposed through Time.
            _time = DateTime.Now;
        }

        public void Restore()
        {
            _record.RestoreFromRestorePoint(this);
        }

        public string Name => _name;

        public DateTime Time => _time;
    }

    /// <summary>
    /// One user action. Its changes move between two stacks, so it can be undone as a whole or
    /// stepped one change at a time while it is still open.
    /// </summary>
    internal class ActionRecord
    {
        /// <summary>
        /// 命令名称, 便于调试时分析
        /// </summary>
        internal string Name;

        /// <summary>
        /// Counts undone changes too. An open action whose changes were all stepped back is still
        /// kept by EndActionRecord, and its changes wait to be redone.
        /// </summary>
        internal bool HasRecords => _toRedoChanges.Count > 0 || _toUndoChanges.Count > 0;

        /// <summary>
        /// 当前记录下来的状态变化, 支持前进后退
        /// </summary>
        private Stack<RecordChange> _toUndoChanges = new Stack<RecordChange>();
        private Stack<RecordChange> _toRedoChanges = new Stack<RecordChange>();

        internal ActionRecord(string name)
        {
            Name = name;
        }

        internal ActionRecord Push(RecordChange change)
        {
            // A new change throws away any undone changes waiting to be redone.
            _toUndoChanges.Push(change);
            _toRedoChanges.Clear();
            return this;
        }

        internal void Undo()
        {
            // Each UndoItem call reverts the newest remaining change, so the changes are reverted
            // in the reverse of the order they were pushed.
            while (UndoItem()) { }
        }

        internal bool UndoItem()
        {
            if (_toUndoChanges.Count > 0)
            {
                var change = _toUndoChanges.Pop();
                change.Undo();
                _toRedoChanges.Push(change);
                return true;
            }
            return false;
        }

        internal void Redo()
        {
            // Replays every undone change, the oldest undone first, ending with all changes on the
            // undo stack.
            while (RedoItem()) { }
        }

        internal bool RedoItem()
        {
            if (_toRedoChanges.Count > 0)
            {
                var change = _toRedoChanges.Pop();
                change.Redo();
                _toUndoChanges.Push(change);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// 集合类数据修改
    /// </summary>
    internal sealed class CollectionRecordChange : RecordChange
    {
        /// <summary>
        /// Index of the affected slot in the collection. Undo and Redo depend on the collection
        /// being in the state it had right around this change, which the reverse order of undo
        /// keeps.
        /// </summary>
        internal int ItemIdx;
        /// <summary>
        /// The inserted or removed element. For a replacement it holds the old element.
        /// </summary>
        internal object Item;
        /// <summary>
        /// Used only by a replacement, where it holds the new element that Redo writes back.
        /// </summary>
        internal object Item2;
        internal ILcCollection Collection;
        internal CollectionChangeType ChangeType;

        internal CollectionRecordChange(
            ILcCollection collection, int itemIdx, object item, CollectionChangeType changetype)
        {
            Collection = collection;
            ItemIdx = itemIdx;
            Item = item;
            ChangeType = changetype;
        }

        /// <summary>
        /// Applies the inverse. Add removes the slot at ItemIdx, Remove inserts Item back at
        /// ItemIdx, and Set writes the old element back.
        /// </summary>
        public override void Undo()
        {
            switch (ChangeType)
            {
                case CollectionChangeType.Add:
                    Collection.RemoveLcItemAt(ItemIdx);
                    break;
                case CollectionChangeType.Remove:
                    Collection.InsertLcItem(ItemIdx, Item);
                    break;
                case CollectionChangeType.Set: //异常不处理了
                    Collection.SetLcItem(ItemIdx, Item);
                    break;
            }
        }

        /// <summary>
        /// Repeats the original change at the same index.
        /// </summary>
        public override void Redo()
        {
            switch (ChangeType)
            {
                case CollectionChangeType.Add:
                    Collection.InsertLcItem(ItemIdx, Item);
                    break;
                case CollectionChangeType.Remove:
                    Collection.RemoveLcItemAt(ItemIdx);
                    break;
                case CollectionChangeType.Set: //异常不处理了
                    Collection.SetLcItem(ItemIdx, Item2);
                    break;
            }
        }

        /// <summary>
        /// The only three kinds of collection change. The constructor takes the kind, and the
        /// record methods supply it.
        /// </summary>
        internal enum CollectionChangeType
        {
            Add,       // 添加
            Remove,    // 移除
            Set
        }
    }

    internal sealed class DocPropertyReocrdChange : RecordChange
    {
        /// <summary>
        /// The document whose property is written back when the change is undone or redone.
        /// </summary>
        LcDocument Document { get; set; }
        public readonly int PropId;
        public readonly object OldPropValue;
        public readonly object NewPropValue;

        public DocPropertyReocrdChange(LcDocument doc, int propId, object oldVal, object newVal)
        {
            Document = doc;
            PropId = propId;
            OldPropValue = oldVal;
            NewPropValue = newVal;
        }

        public override void Undo()
        {
            // Writes the value back through SetProps as a single (id, value) pair.
            Document.SetProps((PropId, this.OldPropValue));
        }

        public override void Redo()
        {
            Document.SetProps((PropId, this.NewPropValue));
        }
    }

    /// <summary>
    /// 对象属性修改
    /// </summary>
    internal sealed class PropertyRecordChange : RecordChange
    {
        /// <summary>
        /// The object whose property is written back when the change is undone or redone.
        /// </summary>
        LcObject Host { get; set; }
        public readonly int PropId;
        public readonly object OldPropValue;
        public readonly object NewPropValue;

        public PropertyRecordChange(LcObject host, int propId, object oldVal, object newVal)
        {
            Host = host;
            PropId = propId;
            OldPropValue = oldVal;
            NewPropValue = newVal;
        }

        public override void Undo()
        {
            // Writes the old value back through SetProps as a single (id, value) pair.
            Host.SetProps((PropId, this.OldPropValue));
        }

        public override void Redo()
        {
            Host.SetProps((PropId, this.NewPropValue));
        }
    }

    /// <summary>
    /// 集合类和属性类修改的记录
    /// </summary>
    internal abstract class RecordChange
    {
        /// <summary>
        /// Undo reverts a change and Redo applies it again. Callers pair them so that each Redo
        /// follows the Undo of the same change.
        /// </summary>
        public abstract void Undo();
        public abstract void Redo();
    }

    /// <summary>
    /// 属性和集合修改的记录组
    /// </summary>
    internal sealed class RecordChangeGrp : RecordChange
    {
        /// <summary>
        /// Changes in the order they were recorded, taken from the trace at the outermost commit.
        /// </summary>
        internal readonly RecordChange[] SubChanges;

        public RecordChangeGrp(RecordChange[] changes)
        {
            SubChanges = changes;
        }

        public override void Redo()
        {
            // Replays the changes in recorded order, oldest first.
            for (int i = 0; i < SubChanges.Length; i++)
            {
                SubChanges[i].Redo();
            }
        }

        public override void Undo()
        {
            // Reverts the changes newest first. With three changes it undoes 2, 1, 0, so each one
            // sees the state that existed right after it was made.
            for (int i = SubChanges.Length - 1; i >= 0; i--)
            {
                SubChanges[i].Undo();
            }
        }
    }
}
