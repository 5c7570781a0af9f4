/*
 * Keeps a document's 3D render model in step with edits to the document and its linked documents,
 * using a background loop. Change events are either buffered during a transaction or turned into
 * pooled change items and written to one unbounded channel; a commit flushes the buffers into that
 * channel. The loop started by Init waits on an auto-reset event. It drains the channel under a
 * time budget into the model data manager, then updates and applies the render side and raises the
 * change events. Selection, visibility, clip planes and gray display are passed on to the render
 * side. Dispose unhooks events, stops the loop, then closes the channel, pools and renderer.
 */
using AlbeDor.Core;
using AlbeDor.Core.Component;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ThreeJs4Net;
using ThreeJs4Net.MassiveModeManager.Core;

namespace AlbeDor.Runtime
{
    //模型逻辑
    public class Model3dRuntime:IDisposable
    {
        public LcDocument Document { get; private set; }
        internal ModelSpaceRender ModelSpaceRender { get; private set; }


        public ModelSpace ModelSpace => Document.Model3dSpace;
        public ModelSite FreeSite => ModelSpaceRender.FreeSite;
        public bool NeedUpdate;
        private ElementSpace eleSpace;

        private DocModelDataManager DocDataManager;
        /// <summary>
        /// Set only by Init, so it stays null for a runtime that was never initialised; Dispose
        /// checks this before waiting.
        /// </summary>
        private Task updateLoopTsk;

        DocumentRuntime docRt;

        /// <summary>
        /// The document's 3D model space is the render side's space (its RenderObj is the scene),
        /// and the document's model data manager works for this runtime with the document as its
        /// main document. Init then builds the model and starts the update loop.
        /// </summary>
        internal Model3dRuntime(DocumentRuntime docRt)
        {
            this.docRt = docRt;
            Document = docRt.Document;
            ModelSpaceRender = new ModelSpaceRender(docRt);
            Document.Model3dSpace = ModelSpaceRender.ModelSpace;
            DocDataManager = Document.DocModelDataManager;
            DocDataManager.MainDocument = Document;
            // Each runtime gets its own ModelOptions instance from Clone, and LOD reads and writes
            // this instance.
            ModelOptions = ModelOptions.Default.Clone();
        }

        /// <summary>
        /// Guards the transaction flag and both transaction buffers; BeginTransaction,
        /// CommitTransactionChanges, RollbackTransaction and the property-change handler take it.
        /// </summary>
        private object lckObj = new object();
        /// <summary>
        /// Queues a structural change for the update loop. Items come from a pool and go back to it
        /// once UpdateChanges has handled them. The channel is unbounded, so TryWrite should not
        /// fail before Complete; the loop retries until Dispose ends the update loop, and a change
        /// that still cannot be written then is dropped.
        /// </summary>
        internal void AddObjChange(LcObject obj, long id, ILcCollection parent, ObjectChangeType type)
        {
            ObjChangeItem cxt = ObjChangeItemPool.Get();
            cxt.obj = obj;
            cxt.id = id;
            cxt.parent = parent;
            cxt.type = type;

            var oWrite = ChangeQueues.Writer.TryWrite(cxt);

            while (!oWrite && !isUpdateloopEnd)
            {
                oWrite = ChangeQueues.Writer.TryWrite(cxt);
            }

            if (!oWrite)
            {
                return;
            }

            // The loop is woken only after a successful write, so a change dropped at shutdown
            // triggers no pass.
            updateLoopSignal.Set();
        }
        /// <summary>
        /// Uses the same pooled path as AddObjChange, but stops after five retries instead of
        /// waiting for the loop to end. It sets the signal whether or not any write succeeded.
        /// </summary>
        internal void AddPropChange(LcObject obj, string propName, object oldVal, object newVal)
        {
            PropChangeItem cxt = PropChangeItemPool.Get();
            cxt.obj = obj;
            cxt.propName = propName;
            cxt.oldVal = oldVal;
            cxt.newVal = newVal;
            int n = 0;
            var oWrite = ChangeQueues.Writer.TryWrite(cxt);

            while (!oWrite && n<5)
            {
                n++;
                oWrite = ChangeQueues.Writer.TryWrite(cxt);
            }

            updateLoopSignal.Set();
        }

        IDocumentEditor _currentModelEditor;
        /// <summary>
        /// Setting the editor also hands it to the render side as ModelRt, keeping the two in step
        /// when set through this property.
        /// </summary>
        public IDocumentEditor CurrentModelEditor {
            get => _currentModelEditor;
            set {
                _currentModelEditor = value;
                ModelSpaceRender.ModelRt = _currentModelEditor;
            }
        }



        /// <summary>
        /// Rebuilds LinkDocs from scratch. For each building it asks the active solution for that
        /// building's link models, and adds each linked document other than this one through
        /// PushNoRepeat.
        /// </summary>
        public void InitLinkDoc()
        {
            Document.LinkDocs.Clear();

            var sln = SolutionManager.ActiveSolution;

            //创建联动模型
            foreach (LcBuilding building in Document.Buildings)
            {
                var useLinkModels = sln.GetLinkModel(Document, building);

                foreach (var link in useLinkModels)
                {
                    if (link.Document != Document)
                    {
                        Document.LinkDocs.PushNoRepeat(link.Document);
                    }
                }
            }
        }

        /// <summary>
        /// Makes Init run only once. It also gates RefreshModel3dEditors in the update loop until
        /// Init has returned.
        /// </summary>
        private bool hasInited = false;


        /// <summary>
        /// 初始化文档的图元变化事件
        /// </summary>
        private void RegistDocumentChange(LcDocument document)
        {
            // The same handlers serve the main document and every link document, so all of them
            // feed one set of buffers and one channel.
            document.ObjectChangedAfter += Document_ObjectChangedAfter;
            document.PropertyChangedAfter += Document_PropertyChangedAfter;
            document.TransactionStarting += Document_TransactionStarting;
            document.TransactionCommitting += Document_TransactionCommitting;
            document.TransactionRollingBack += Document_TransactionRollingBack;
        }

        private void UnregistDocumentChange(LcDocument document)
        {
            document.ObjectChangedAfter -= Document_ObjectChangedAfter;
            document.PropertyChangedAfter -= Document_PropertyChangedAfter;
            document.TransactionStarting -= Document_TransactionStarting;
            document.TransactionCommitting -= Document_TransactionCommitting;
            document.TransactionRollingBack -= Document_TransactionRollingBack;
        }

        public void Init()
        {
            if (hasInited)
            {
                return;
            }

            // Link documents must be known before the data manager is initialised and before
            // handlers are hooked on them below.
            InitLinkDoc();

            DocDataManager.Init(ModelSpace, ModelSpaceRender.FreeGroup);

            RegistDocumentChange(Document);
            foreach (var linkDoc in Document.LinkDocs)
            {
                RegistDocumentChange(linkDoc);
            }

            docRt.Action.SelectsChanged += DocumentAction_SelectsChanged;
            // Runs update passes on the calling thread until the change queue is drained, so the
            // first build is done before the background loop exists.
            TriggerForceUpdate();

            //触发模型变化
            foreach (var modelArea in ModelSpaceRender.ModelSpace.Areas)
            {
                if (modelArea.RenderObj is Object3D o3d)
                {
                    // Forces a world-matrix refresh of each area's render object and its
                    // descendants.
                    o3d.updateMatrixWorld(true);
                }
            }

            // The loop runs on the thread pool until Dispose sets isUpdateloopEnd.
            updateLoopTsk = Task.Run(UpdateLoop);

            // Set after the loop has started, so the loop's first passes may skip
            // RefreshModel3dEditors.
            hasInited = true;
        }

        #region 模型重新加载
        /// <summary>
        /// Unlike Init, this registers no handlers for newly found link documents and starts no
        /// loop. It only rebuilds the data and signals the running loop.
        /// </summary>
        public void ReInit()
        {
            //先删除所有的显示图元
            var modelBuildings = ModelSpace.Areas.FirstOrDefault().Children;
            foreach (var modelArea in modelBuildings)
            {
                foreach (var modelObj in modelArea.Children)
                {
                    // Objects are marked for erase here rather than removed directly.
                    modelObj.MarkErase();
                }

                if (modelArea is ModelBuilding building)
                {
                    building.Buildings.Clear();
                }
            }

            InitLinkDoc();
            DocDataManager.Init(ModelSpace, ModelSpaceRender.FreeGroup);

            //触发
            TriggerDeferredUpdate();

        }
        #endregion

        #region 变化收集
        private void Document_TransactionStarting(object sender, TransactionCommitEventArgs e)
        {
            BeginTransaction();
        }
        private void Document_TransactionCommitting(object sender, TransactionCommitEventArgs e)
        {
            CommitTransactionChanges(e.Transaction);
        }
        private void Document_TransactionRollingBack(object sender, TransactionCommitEventArgs e)
        {
            RollbackTransaction();
        }


        /// <summary>
        /// Property changes seen during a transaction, grouped by object and kept in arrival order
        /// within each object. They are flushed on commit and cleared on rollback.
        /// </summary>
        private Dictionary<LcObject, List<PropChangeData>> _transactionalPropChanges = new Dictionary<LcObject, List<PropChangeData>>();
        /// <summary>
        /// Object inserts and removes seen during a transaction, in arrival order.
        /// </summary>
        private List<ObjChangeData> _transactionalObjChanges = new List<ObjChangeData>();
        private bool _isInTransaction = false;
        internal void BeginTransaction()
        {
            lock (lckObj)
            {
                // Both buffers are cleared on begin as well, so each transaction starts empty.
                _isInTransaction = true;
                _transactionalPropChanges.Clear();
                _transactionalObjChanges.Clear();
            }
        }
        /// <summary>
        /// Flushes all buffered property changes first, then all object changes, into the channel,
        /// so the loop replays them in that order. Example: a transaction that inserts an element
        /// and then changes one of its properties is replayed as the property change first and the
        /// insert second. EndTransaction is called on every path.
        /// </summary>
        internal void CommitTransactionChanges(Transaction transaction)
        {
            lock (lckObj)
            {
                // Nothing was buffered, so the transaction ends without writing to the channel or
                // signalling.
                if (_transactionalPropChanges.Count == 0 && _transactionalObjChanges.Count == 0)
                {
                    _isInTransaction = false;
                    Document.TransactionManager.EndTransaction();
                    return;
                }

                foreach (var objChanges in _transactionalPropChanges)
                {
                    var objKey = objChanges.Key;
                    // 获取该对象的所有更改项
                    var changes = objChanges.Value;
                    foreach (var change in changes)
                    {
                        AddPropChange(change.obj, change.propName, change.oldVal, change.newVal);
                    }
                }

                foreach (var objChange in _transactionalObjChanges)
                {
                    AddObjChange(objChange.obj, objChange.id, objChange.parent, objChange.type);
                }

                _transactionalPropChanges.Clear();
                _transactionalObjChanges.Clear();

                // An extra Set is harmless: with an auto-reset event, several Sets before the loop
                // waits give a single wake-up.
                updateLoopSignal.Set();
                _isInTransaction = false;
                Document.TransactionManager.EndTransaction();
            }
        }
        internal void RollbackTransaction()
        {
            lock (lckObj)
            {
                // During a transaction these handlers wrote nothing to the channel, so discarding
                // the buffers leaves the render model untouched by the transaction.
                _transactionalPropChanges.Clear();
                _transactionalObjChanges.Clear();
                _isInTransaction = false;
                Document.TransactionManager.EndTransaction();
            }
        }

        /// <summary>
        /// Outside a transaction, only some changes are forwarded. Level changes go through, and so
        /// do building ExSpaces changes, which are turned into object insert or remove events.
        /// Element changes go through only when the element sits directly in an element set; a
        /// nested element instead makes its parent's bounding box refresh. Inside a transaction,
        /// building ExSpaces changes are buffered as object changes, and every other property
        /// change is buffered without this filtering.
        /// </summary>
        private void Document_PropertyChangedAfter(object sender, PropertyChangedEventArgs e)
        {
            lock (lckObj)
            {
                // The operation is read from the part of the name after the first colon, so the
                // name must contain a colon. A part beginning with "Insert" means Insert; anything
                // else means Remove.
                if (e.Object is LcBuilding building && e.PropertyName.StartsWith("ExSpaces"))
                {
                    ObjectChangeType ctype = e.PropertyName.split(":")[1].StartsWith("Insert") ? ObjectChangeType.Insert : ObjectChangeType.Remove;

                    // Whichever of NewValue and OldValue is non-null is taken as the object; it
                    // must be an LcObject, since its Id is read next.
                    var obj = (e.NewValue ?? e.OldValue) as LcObject;
                    if (_isInTransaction)
                    {
                        _transactionalObjChanges.Add(new ObjChangeData
                        {
                            obj = obj,
                            id = obj.Id,
                            parent = building.ExSpaces,
                            type = ctype
                        });
                    }
                    else
                    {
                        AddObjChange(obj, obj.Id, building.ExSpaces, ctype);
                    }
                }
                else if (_isInTransaction)
                {
                    // One list per object is created on first sight, so repeated changes to the
                    // same object stay together in order.
                    if (!_transactionalPropChanges.ContainsKey(e.Object))
                    {
                        _transactionalPropChanges[e.Object] = new List<PropChangeData>();
                    }

                    // 收集更改项
                    var change = new PropChangeData
                    {
                        obj = e.Object,
                        propName = e.PropertyName,
                        oldVal = e.OldValue,
                        newVal = e.NewValue
                    };

                    _transactionalPropChanges[e.Object].Add(change);
                }
                else
                {
                    //处理单个更改项
                    if (e.Object is LcLevel level)
                    {
                        // Outside a transaction, level changes pass through unfiltered.
                        AddPropChange(e.Object, e.PropertyName, e.OldValue, e.NewValue);
                    }
                    else if (e.Object is LcElement ele)
                    {
                        if (ele.Parent == null)
                        {
                            //图元已经被删除了
                            return;
                        }
                        else if (ele.Parent is IElementSet)
                        {
                            AddPropChange(e.Object, e.PropertyName, e.OldValue, e.NewValue);
                        }

                        // An element nested in another element gets its parent a synthetic
                        // BoundingBox change, so the update pass calls ChangeElement on the
                        // parent. An element whose parent is both an element set and an element
                        // produces both changes.
                        if (ele.Parent is LcElement pele)
                        {
                            AddPropChange(pele, "BoundingBox", null, pele.BoundingBox);
                        }
                    }
                }
                
            }
        }

        private void Document_ObjectChangedAfter(object sender, ObjectChangedEventArgs e)
        {
            var obj = e.Target;

            bool mark = false;

            //检查对象是否为层或建筑
            if (obj is LcBuilding || obj is LcLevel)
            {
                mark = true;
            }
            else if (obj is LcElement ele)
            {
                //检查对象是否
                // 继承自 IElement3d 
                // 或继承自 IElementSet
                // 或是 图元可显示元素
                if (obj is IElement3d || obj is IElementSet || obj is IElementContainerRef)
                {
                    mark = true;
                }
            }

            if (mark)
            {

                // Inside a transaction the change is buffered and only reaches the channel on
                // commit.
                if (_isInTransaction)
                {
                    var change = new ObjChangeData
                    {
                        obj = obj,
                        id = obj.Id,
                        parent = e.Collection,
                        type = e.Type
                    };
                    _transactionalObjChanges.Add(change);
                }
                else
                {
                    AddObjChange(obj, obj.Id, e.Collection, e.Type);
                }
            }

        }

        #endregion

        #region 外部选择
        /// <summary>
        /// 图元选择状态改变响应
        /// </summary>
        private void DocumentAction_SelectsChanged(object sender, SelectedEventArgs e)
        {
            // Selection flags are set on the mapped model objects right away, on the raising
            // thread; only the redraw is deferred to the loop.
            if (e.Selected)
            {
                e.Elements.ForEach(ele =>
                {
                    SelectEle(ele);
                });
            }
            else
            {
                e.Elements.ForEach(ele =>
                {
                    UnSelectEle(ele);
                });
            }

            TriggerDeferredUpdate();
        }

        public IEnumerable<ModelObject> GetEleMap(LcElement ele)
        {
            return DocDataManager.GetEleMap(ele);
        }
        public void SelectEle(LcElement ele)
        {
            SetEleSelect(ele, true);
        }
        public void UnSelectEle(LcElement ele)
        {
            SetEleSelect(ele, false);
        }

        private void SetEleSelect(LcElement ele, bool isSelected)
        {
            var rs = DocDataManager.GetEleMap(ele);
            // With a null map, i < rs?.Count compares against null and is false, so nothing is
            // changed.
            for (int i = 0; i < rs?.Count; i++)
            {
                rs[i].IsSelected = isSelected;
            }
        }
        #endregion


        #region 图元响应
        /// <summary>
        /// 模型状态修改事件
        /// </summary>
        public event Action<ModelSpace> OnModelChangeBefore;

        /// <summary>
        /// 模型状态修改事件
        /// </summary>
        public event Action<DocumentRuntime> OnModelChangeAfter;


        #region 模型响应
        /// <summary>
        /// Drains the channel on the calling thread. Each item goes by type to the data manager and
        /// then back to its pool. Returns true if any item matched a handled type, and readEnd
        /// tells whether the drain finished. Example: a backlog needing 1.5 s is spread over three
        /// passes, the first two stopping after 0.6 s with readEnd false. If the item that crosses
        /// the limit was the last one, readEnd is still false and the caller runs one more, empty
        /// pass.
        /// </summary>
        bool UpdateChanges(out bool readEnd)
        {
            bool hasChange = false;
            void ObjChange(ObjChangeItem obj)
            {
                var ele = obj.obj;
                var id = obj.id;
                var parent = obj.parent;
                var parent2 = obj.parent;
                var changeType = obj.type;

                bool containsChange = true;

                // Only buildings inserted into or removed from the document's own Buildings
                // collection take this branch; any other building falls through to the checks
                // below.
                if (ele is LcBuilding building && obj.parent == docRt.Document.Buildings)
                {
                    if (changeType == ObjectChangeType.Remove)
                    {
                        DocDataManager.RemoveBuilding(building);
                    }
                    else if (changeType == ObjectChangeType.Insert)
                    {
                        DocDataManager.InsertBuiding(building);
                    }
                }
                else if (ele is LcBlock block)
                {
                    if (changeType == ObjectChangeType.Remove)
                    {
                        // The parent is cast with as, so a parent that is not an LcBlockCollection
                        // is passed as null.
                        DocDataManager.RemoveBlock(block, obj.parent as LcBlockCollection);
                    }
                    else if (changeType == ObjectChangeType.Insert)
                    {
                        DocDataManager.InsertBlock(block, obj.parent as LcBlockCollection);
                    }
                }

                else if (ele is LcLevel level)
                {
                    // Any change type other than Remove is treated as an insert.
                    if (changeType == ObjectChangeType.Remove)
                    {
                        DocDataManager.RemoveLevel(level);
                    }
                    else
                    {
                        DocDataManager.InsertLevel(level);
                    }
                }
                else if (ele is LcElement ele2)
                {
                    // Change types other than Insert and Remove do nothing here but still count as
                    // a change.
                    if (changeType == ObjectChangeType.Insert)
                    {
                        DocDataManager.InsertElement(obj.parent as IElementSet, ele2);
                    }
                    else if (changeType == ObjectChangeType.Remove)
                    {
                        DocDataManager.RemoveElement(obj.parent as IElementSet, ele2);
                    }
                }
                else
                {
                    containsChange = false;
                }

                // hasChange latches: once one item counts, later unhandled items cannot reset it.
                if (hasChange == false)
                {
                    hasChange = containsChange;
                }
            }
            void PropChange(PropChangeItem changeItem)
            {
                var obj = changeItem.obj;
                bool containsChange = true;
                if (obj is LcLevel level)
                {
                    DocDataManager.ChangeLevel(level, changeItem);
                }
                else if (obj is LcElement ele)
                {
                    //响应可执行体图元的改变
                    DocDataManager.ChangeElement(ele);
                }
                else
                {
                    containsChange = false;
                }

                if (hasChange == false)
                {
                    hasChange = containsChange;
                }
            }

            readEnd = true;
            // Start of the 0.6 s time budget for this pass.
            var sp = DateTime.Now;

            try
            {
                //读取变化队列
                while (ChangeQueues.Reader.TryRead(out var wrItem))
                {
                    var objItem = wrItem as ObjChangeItem;
                    if (objItem != null)
                    {
                        ObjChange(objItem); // 直接处理 ObjChangeItem 对象

                        // The item goes back to the pool only after handling, since AddObjChange
                        // reuses pooled items and overwrites every field read here.
                        ObjChangeItemPool.Return(objItem); // 将对象返回池
                    }
                    else
                    {
                        var propItem = wrItem as PropChangeItem;
                        if (propItem != null)
                        {
                            PropChange(propItem);

                            PropChangeItemPool.Return(propItem);
                        }
                    }

                    //如果图元较多，则每次处理超过0.6s 暂停
                    var experise = DateTime.Now - sp;
                    if (experise.TotalSeconds > 0.6)
                    {
                        readEnd = false;
                        break;
                    }
                }


                // Runs after the read loop on each pass, whether or not anything was read.
                DocDataManager.PostModelUpdateNotify();
            }
            catch (Exception ex)
            {
                // An exception stops the pass: items still queued wait for the next pass, and
                // hasChange keeps what was found before the failure.
                AppRuntime.UISystem.ShowException(ex);
            }
            return hasChange;
        }
        #endregion

        #region 图元改变收集

        //重置图元状态
        ObjectPool<ObjChangeItem> ObjChangeItemPool = new ObjectPool<ObjChangeItem>(() => new ObjChangeItem());
        ObjectPool<PropChangeItem> PropChangeItemPool = new ObjectPool<PropChangeItem>(() => new PropChangeItem());
        /// <summary>
        /// One queue holds both kinds of change, so object and property changes are handled in the
        /// order they were written.
        /// </summary>
        Channel<ChangeItem> ChangeQueues = Channel.CreateUnbounded<ChangeItem>();

        /// <summary>
        /// Plain buffer record; on commit its fields are copied into a pooled PropChangeItem.
        /// </summary>
        private class PropChangeData
        {
            public LcObject obj;
            public string propName;
            public object oldVal;
            public object newVal;
        }

        /// <summary>
        /// Plain buffer record; on commit its fields are copied into a pooled ObjChangeItem.
        /// </summary>
        private class ObjChangeData
        {
            public LcObject obj;
            public long id;
            public ILcCollection parent;
            public ObjectChangeType type;
        }



        #endregion

        #region 快速图元刷新循环

        /// <summary>
        /// Auto-reset: each WaitOne consumes one Set, and several Sets before a wait wake the loop
        /// only once.
        /// </summary>
        AutoResetEvent updateLoopSignal = new AutoResetEvent(false);

        /// <summary>
        /// 触发延迟刷新
        /// </summary>
        public void TriggerDeferredUpdate()
        {
            updateLoopSignal.Set();
        }

        /// <summary>
        /// 触发强制刷新
        /// </summary>
        public void TriggerForceUpdate()
        {
            // The value tested is Update's out flag, which says whether the change queue was
            // drained, not its return value. So this repeats until a pass empties the queue,
            // whether or not the render side finished. Update's lock keeps it from running at the
            // same time as a loop pass.
            bool completedChange = true;
            do
            {
                Update(out completedChange);
            } while (!completedChange);
        }

        public ModelOptions ModelOptions { get; private set; }
        /// <summary>
        /// Setting a different LOD updates the options and requests a deferred pass; setting the
        /// same value does nothing.
        /// </summary>
        public ModelLOD LOD { get => ModelOptions.LOD; set { if (value != ModelOptions.LOD) { ModelOptions.LOD = value; TriggerDeferredUpdate(); }; } }


        bool isUpdateloopEnd = false;
        /// <summary>
        /// Serializes Update between the background loop and TriggerForceUpdate.
        /// </summary>
        object lckUpdate = new object();
        /// <summary>
        /// 模型更新
        /// </summary>
        /// <param name="updateEnd">是否已经响应完成</param>
        /// <returns></returns>
        private bool Update(out bool updateEnd)
        {
            lock (lckUpdate)
            {
                updateEnd = true;
                bool completedChange = true;
                try
                {
                    //响应图元请求
                    var hasChange = UpdateChanges(out updateEnd);

                    if (hasChange)
                    {
                        OnModelChangeBefore?.Invoke(ModelSpaceRender.ModelSpace);
                    }

                    //更新渲染元素
                    completedChange = ModelSpaceRender.Update(ModelOptions);

                    if (completedChange)
                    {
                        ApplyRenderChange();

                        OnModelChangeAfter?.Invoke(docRt);
                    }

                    return completedChange;
                }
                catch (Exception ex)
                {
                    AppRuntime.UISystem.ShowExceptionAsync(ex);
                }

                return completedChange;
            }
        }


        /// <summary>
        /// 相应数据变化刷新模型的循环
        /// </summary>
        private void UpdateLoop()
        {
            // Time of the last editor refresh, used for the 500 ms check below.
            DateTime prv = DateTime.Now;

            while (!isUpdateloopEnd)
            {
                if (ModelSpaceRender != null)
                {
                    bool readEnd;
                    Update(out readEnd);

                    double seconds = (DateTime.Now - prv).TotalMilliseconds;
                    // Editors refresh when the queue is drained, or during a long backlog once
                    // more than 500 ms (the value is in milliseconds) have passed. Example: after
                    // a 0.6 s partial pass, 600 > 500, so editors refresh and the loop goes on
                    // without waiting.
                    if (readEnd || seconds > 500.0) // 响应时间超过 0.5 秒，则进行一次响应
                    {
                        if (hasInited)
                        {
                            docRt.RefreshModel3dEditors();
                        }

                        //挂起,等待下一个信号 
                        if (readEnd)
                        {
                            // The loop sleeps only when the queue is empty; a backlog keeps it
                            // running pass after pass.
                            updateLoopSignal.WaitOne();
                        }

                        prv = DateTime.Now;
                    }
                }
            }
        }


        /// <summary>
        /// 所有的图元响应都需要调用此方法
        /// </summary>
        public void ApplyRenderChange()
        {
            // Locking on the render object keeps the apply step and the ApplyRenderChangeAfter
            // handlers together against other code that locks the same object.
            lock (ModelSpaceRender)
            {
                ModelSpaceRender.ApplyRenderChange();
                ApplyRenderChangeAfter?.Invoke();
            }
        }
        /// <summary>
        /// 执行完成图元变化后的触发
        /// </summary>
        public event Action ApplyRenderChangeAfter;


        #endregion

        #endregion


        public void Dispose()
        {
            // Handlers are unhooked first so that these handlers queue no new changes. The loop is
            // stopped before the channel is completed and the render side disposed, so no pass
            // runs on disposed objects.
            UnregistDocumentChange(Document);
            foreach (var linkDoc in Document.LinkDocs)
            {
                UnregistDocumentChange(linkDoc);
            }
            docRt.Action.SelectsChanged -= DocumentAction_SelectsChanged;

            isUpdateloopEnd = true;
            // The update loop runs only once Init has started it (a 2D-only editor never does).
            if (updateLoopTsk != null)
            {
                // The loop may be blocked in WaitOne, or may use up a single Set in a pass that is
                // already running. So Set is repeated every 100 ms until the task ends.
                do
                {
                    updateLoopSignal.Set();
                } while (!updateLoopTsk.Wait(100));
                updateLoopTsk.Dispose();
            }
            // After Complete, TryWrite fails, and with the loop flag already set AddObjChange
            // returns without retrying.
            ChangeQueues.Writer.Complete();
            ObjChangeItemPool.Clear();
            PropChangeItemPool.Clear();

            ModelSpaceRender.Dispose();

            updateLoopSignal.Dispose();


        }

        public void SetClipplanes(IEnumerable<Plane> clipplanes)
        {
            // Replaces the whole clip-plane list instead of adding to it.
            ModelSpaceRender.ClipPlanes.Clear();
            ModelSpaceRender.ClipPlanes.AddRange(clipplanes);
        }
        public void SetGrayShow(bool isGrayShow)
        {
            ModelSpaceRender.IsGrayShow = isGrayShow;
        }
        public void SetGrayShow(IEnumerable<string> grayMajors)
        {
            // Null is taken as an empty list of majors.
            ModelSpaceRender.GrayMajors = grayMajors ?? new ListEx<string>();
        }
        //设置可见性
        public void SetVisibles(IEnumerable<string> lvlNames, IEnumerable<string> majorNames, IEnumerable<LcElement> hideEles, IEnumerable<LcElement> visibleEles, IEnumerable<string> categoriyNames,IEnumerable<string> material2ds, IEnumerable<string> material3ds, Dictionary<string, IEnumerable<string>> customFilterValues = null)
        {
            ModelSpaceRender.SetVisibles(lvlNames, majorNames, hideEles, visibleEles, categoriyNames, material2ds, material3ds, customFilterValues);
        }

        //刷新样式
        public void RefreshStyle()
        {
            ModelSpaceRender.RefreshVisibles();
        }


        public ModelBuilding GetModelBuilding(string buildingName)
        {
            return DocDataManager.FindModelBuilding(buildingName);
        }

        public DocModelDataManager GetDocModelDataManager()
        {
            return DocDataManager;
        }

        /// <summary>
        /// True when the element's parent is its document's ModelSpace.
        /// </summary>
        internal static bool nr(LcElement ele)
        {
            return ele.Document.ModelSpace == ele.Parent;
        }

    }
}
