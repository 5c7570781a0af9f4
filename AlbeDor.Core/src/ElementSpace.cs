/*
 * Keeps an ordered collection of elements together with shared occlusion, fusion and host-manager
 * marking collections and a spatial index, acting as one container for the elements of one space.
 * Every insert and removal goes through two private methods. Each raises cancellable before and
 * after change events on the element, on the space and on the document, records the change when
 * the document's record is recording, and then updates the spatial index. Public single and batch
 * operations take the collection lock and delegate to those methods; the batch ones wrap their
 * loop in one outer record change. The bounding box is cached lazily and is cleared only by
 * ResetBoundingBox. The Add helpers build concrete geometry elements, and
 * ToDictionary/FromDictionary carry the elements and any non-empty marking collections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using Line = AlbeDor.Core.Elements.LcLine;

namespace AlbeDor.Core
{
    /// <summary>
    /// 元素空间,包含多个元素与其他需要共享的数据
    /// 可以理解为相同空间的容器
    /// </summary>
    /// 
    [JsonDerivedType(typeof(LcModelSpace), nameof(LcModelSpace))]
    [JsonDerivedType(typeof(LcBlock), nameof(LcBlock))]
    public class ElementSpace : LcObject, IElementSet, ILcCollection, IBoundingBox
    {
        /// <summary>
        /// Milliseconds spent in the element's OnInsertAfter during the most recent insert; each
        /// insert overwrites it, so after a batch it holds only the last element's time.
        /// </summary>
        public double InsertElementsTime;
        /// <summary>
        /// Milliseconds spent after the most recent add attempt on recording the change, updating
        /// the spatial index and committing the record; it is set even when the insert was
        /// cancelled.
        /// </summary>
        public double InsertTreeTime;
        /// <summary>
        /// Cached bounding box; null means it is recomputed on the next read of BoundingBox.
        /// </summary>
        protected Box2 _boudingBox;
        /// <summary>
        /// When true, ToDictionary leaves out the Elements entry and FromDictionary keeps the
        /// existing collection instead of replacing it with a new one.
        /// </summary>
        [JsonIgnore] protected bool IgnoreElements;
        /// <summary>
        /// 元素列表
        /// </summary>
        [JsonInclude] public virtual ElementCollection Elements { get; internal set; } = new ElementCollection();

        /// <summary>
        /// 块定义里的属性定义
        /// </summary>
        public List<Elements.LcAttributeDefinition> AttributeDefinitions { get; set; }

        /// <summary>
        /// 遮挡关系
        /// </summary>
        public OcclusionMarkingCollection OcclusionMarkings { get; set; } = new OcclusionMarkingCollection();

        /// <summary>
        /// 融合关系
        /// </summary>
        public FusionMarkingCollection FusionMarkings { get; set; } = new FusionMarkingCollection();

        /// <summary>
        /// Host manager markings; ToDictionary writes them only when the collection is non-empty.
        /// </summary>
        public HostManagerMarkingCollection HostManagerMarkings { get; set; } = new HostManagerMarkingCollection();

        /// <summary>
        /// 组合集合
        /// </summary>
        public CombinationSetCollection CombinationSets { get; set; }


        #region 一些事件

        /// <summary>
        /// 当全局法的引用对象产生形态变化时触发的事件
        /// </summary>
        public event Action<LcElement> OnFusionInstanceChangeBefore;

        /// <summary>
        /// 当全局法的引用对象产生形态变化时触发的事件
        /// </summary>
        public event Action OnFusionInstanceChangeAfter;

        /// <summary>
        /// 当全局法的引用对象产生形态变化时触发的事件
        /// </summary>
        public event Action<LcElement> OnOcclusionInstanceChangeBefore;

        /// <summary>
        /// 当全局法的引用对象产生形态变化时触发的事件
        /// </summary>
        public event Action OnOcclusionInstanceChangeAfter;

        /// <summary>
        /// Relays to OnFusionInstanceChangeBefore subscribers; with no subscribers the call does
        /// nothing.
        /// </summary>
        public void FusionInstanceChangeBefore(LcElement lcElement)
        {
            OnFusionInstanceChangeBefore?.Invoke(lcElement);
        }

        /// <summary>
        /// Raises the matching after-change event with no arguments; it does nothing if nobody
        /// subscribed.
        /// </summary>
        public void FusionInstanceChangeAfetr()
        {
            OnFusionInstanceChangeAfter?.Invoke();
        }
        /// <summary>
        /// Same relay pattern as the fusion pair, for occlusion changes.
        /// </summary>
        public void OcclusionInstanceChangeBefore(LcElement lcElement)
        {
            OnOcclusionInstanceChangeBefore?.Invoke(lcElement);
        }
        public void OcclusionInstanceChangeAfetr()
        {
            OnOcclusionInstanceChangeAfter?.Invoke();
        }

        /// <summary>
        /// Declared as Func events, so the space delegates the actual adding of markings to
        /// subscribers; with several handlers, Invoke returns only the last handler's result.
        /// </summary>
        public event Func<LcOcclusionMarking, LcOcclusionMarking> AddOcclusionMarking;
        public event Func<LcFusionMarking, LcFusionMarking> AddFusionMarking;

        /// <summary>
        /// Returns null when no AddOcclusionMarking handler is attached, otherwise whatever the
        /// handler returns.
        /// </summary>
        public LcOcclusionMarking AddOcclusionMark(LcOcclusionMarking lcOcclusionMarking)
        {
            return AddOcclusionMarking?.Invoke(lcOcclusionMarking);
        }

        /// <summary>
        /// Same as AddOcclusionMark, for fusion markings; null when no handler is attached.
        /// </summary>
        public LcFusionMarking AddFusionMark(LcFusionMarking lcFusionMarking)
        {
            return AddFusionMarking?.Invoke(lcFusionMarking);
        }


        #endregion


        /// <summary>
        /// Computed on first read and then reused; inserting, removing or moving elements here does
        /// not clear it, so callers must call ResetBoundingBox for the next read to reflect the
        /// change.
        /// </summary>
        [JsonIgnore] public Box2 BoundingBox
        {
            get
            {
                if (_boudingBox == null)
                {
                    _boudingBox = GetBoundingBox();
                }
                return _boudingBox;
            }
        }

        public void ResetBoundingBox()
        {
            _boudingBox = null;
        }

        /// <summary>
        /// Unions the boxes of all elements whose width and height are finite numbers. Example:
        /// boxes (0,0)-(1,1) and (2,2)-(3,3) give (0,0)-(3,3). If no element qualifies (empty
        /// space, or every box NaN or infinite), the result is the degenerate box (0,0)-(0,0).
        /// </summary>
        public virtual Box2 GetBoundingBox()
        {
            Box2 box = new Box2(null, null);
            int cnt = 0;
            // Iterates over an array copy so the loop does not break if the collection changes
            // meanwhile.
            LcElement[] eles = Elements.ElementList.ToArray();    // 处理遍历过程中集合被修改的问题
            foreach (LcElement element in eles)
            {
                if (!double.IsNaN(element.BoundingBox.Width) && !double.IsNaN(element.BoundingBox.Height)
                    && !double.IsInfinity(element.BoundingBox.Width) && !double.IsInfinity(element.BoundingBox.Height))
                {
                    box.Union(element.BoundingBox);
                    cnt++;
                }
            }
            if (cnt == 0)
            {
                box.Set(Vector2.Zero, Vector2.Zero);
            }
            return box;
        }
        /// <summary>
        /// Re-initializes the element when it belongs to a different document than this space (if
        /// the space has one) or still has Id -1, then appends it under the lock. A cancelled
        /// insert is silent, because the internal result is discarded.
        /// </summary>
        public void InsertElement(LcElement element)
        {
            if ((element.Document != Document && Document != null) || element.Id == -1)
                element.Initilize(Document);

            using (Elements.Lock())
            {
                InsertLcItemInternal(Elements.Count, element);
            }
        }

        /// <summary>
        /// Index must lie in [0, Count]; an index outside that range makes the internal insert
        /// return null, and nothing is inserted.
        /// </summary>
        public void InsertElement(int index, LcElement element)
        {
            if ((element.Document != Document && Document != null) || element.Id == -1)
                element.Initilize(Document);

            using (Elements.Lock())
            {
                InsertLcItemInternal(index, element);
            }
        }

        /// <summary>
        /// Re-indexes an element whose geometry changed; the caller passes the box from before the
        /// change. Elements not in this space are ignored.
        /// </summary>
        public void RestElementTree(LcElement element,Box2 box)
        {
            if(Elements.Contains(element))
            {
                UpdateSpatialIndex(element, box);
            }
        }

        /// <summary>
        /// 基于当前 Elements 集合重建默认索引
        /// </summary>
        public void RebuildSpatialIndex()
        {
            // Fills a fresh index from the current elements and assigns it only once it is full,
            // so SpatialIndex is never replaced by a partly filled index.
            var newIndex = SpatialIndexFactory.CreateGlobal();
            foreach (var element in Elements)
            {
                AddToSpatialIndex(newIndex, element);
            }
            // 替换为新索引
            SpatialIndex = newIndex;
        }
        /// <summary>
        /// Sets the factory's kind first, because RebuildSpatialIndex creates its new index through
        /// that factory.
        /// </summary>
        public void SwitchSpatialIndex(SpatialIndexKind kind)
        {
            SpatialIndexFactory.CurrentKind = kind;
            RebuildSpatialIndex();
        }

        /// <summary>
        /// 添加元素到空间索引
        /// </summary>
        private void AddToSpatialIndex(IGlobalSpatialIndex index, LcElement element)
        {
            // Rays and construction lines extend without end, so they go through the global part
            // of the index rather than being placed by bounding box.
            if (element is LcRay || element is LcXLine)
                index.AddGlobal(element);
            else
                index.Add(element);
        }
        /// <summary>
        /// Convenience overload that targets the space's current SpatialIndex.
        /// </summary>
        private void AddToSpatialIndex(LcElement element)
        {
            AddToSpatialIndex(SpatialIndex, element);
        }

        /// <summary>
        /// 从空间索引移除元素（Ray、XLine→RemoveGlobal，其余→Remove）
        /// </summary>
        private bool RemoveFromSpatialIndex(LcElement element)
        {
            // Must use the same Ray/XLine split as AddToSpatialIndex, or the removal would look in
            // the wrong part of the index.
            if (element is LcRay || element is LcXLine)
                return SpatialIndex.RemoveGlobal(element);
            else
                return SpatialIndex.Remove(element);
        }

        /// <summary>
        /// 更新元素空间索引
        /// </summary>
        private void UpdateSpatialIndex(LcElement element,Box2 oldBox)
        {
            // Ray and XLine entries are kept in the global part and are not positioned by box, so
            // there is nothing to update for them.
            if (element is LcRay || element is LcXLine) return;
            SpatialIndex.Update(element, oldBox);
        }

        /// <summary>
        /// 批量插入元素
        /// </summary>
        /// <param name="elements"></param>
        public void InsertElements(IEnumerable<LcElement> elements)
        {
            // Opens one outer record change so the per-element start/commit pairs inside
            // InsertLcItemInternal nest within a single recorded unit for the whole batch.
            IDocumentRecord docRocord = null;
            if (Document?.DocRecord?.IsJustRecording() == true)
                docRocord = Document.DocRecord;

            docRocord?.StartRecordChange();
            try
            {
                // A null sequence returns early; the finally block still commits the record change
                // opened above.
                if (elements == null) { return; }
                List<LcElement> result = new List<LcElement>();
                using (Elements.Lock())
                {
                    foreach (LcElement element in elements)
                    {
                        // Same re-initialization rule as InsertElement, applied to each element
                        // before it is appended.
                        if ((element.Document != Document && Document != null) || element.Id == -1)
                            element.Initilize(Document);

                        // Each element is appended at the current end; a cancelled insert returns
                        // null and the loop continues with the next element.
                        object el = InsertLcItemInternal(Elements.Count, element);
                        if (el != null)
                        {
                            result.Add((LcElement)el);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                docRocord?.CommitRecordChange();
            }
        }

        /// <summary>
        /// 移除元素
        /// </summary>
        /// <param name="element"></param>
        public bool RemoveElement(LcElement element)
        {
            // Returns false when the element is null, has another parent, is not in the
            // collection, or a before-change handler cancelled the removal.
            using (Elements.Lock())
            {

                if (element == null || this != element.Parent)
                {
                    return false;
                }
                if (!Elements.Contains(element))
                {
                    return false;
                }
                return RemoveLcItemAtInternal(Elements.IndexOf(element)) != null;
            }
        }

        /// <summary>
        /// 批量移除元素
        /// </summary>
        /// <param name="elements"></param>
        public void RemoveElements(IEnumerable<LcElement> elements)
        {
            // Batch removal inside one outer record change, like InsertElements.
            IDocumentRecord docRocord = null;
            if (Document?.DocRecord?.IsJustRecording() == true)
                docRocord = Document.DocRecord;

            docRocord?.StartRecordChange();
            try
            {
                if (elements != null)
                {
                    using (Elements.Lock())
                    {
                        foreach (LcElement element in elements)
                        {
                            // Null elements and elements owned by another space are skipped rather
                            // than failing the batch.
                            if (element == null || this != element.Parent)
                            {
                                continue;
                            }
                            if (!Elements.Contains(element))
                            {
                                continue;
                            }
                            RemoveLcItemAtInternal(Elements.IndexOf(element));
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                docRocord?.CommitRecordChange();
            }
        }

        /// <summary>
        /// Walks from the last index down so each RemoveAt leaves the remaining lower indexes
        /// valid. There is no outer record change, so each removal is recorded as its own change.
        /// Removals cancelled by a handler leave those elements in place.
        /// </summary>
        public void Clear()
        {
            using (Elements.Lock())
            {
                for (int i = Elements.Count - 1; i >= 0; i--)
                {
                    RemoveLcItemAtInternal(i);
                }
            }
        }

        /// <summary>
        /// 获取成员项
        /// <para>当项目类型是AlbeDor.Core.LcGenericSet，则是获取AlbeDor.Core.LcGenericSet的Value对象</para>
        /// </summary>
        /// <param name="itemIdx"></param>
        /// <returns></returns>
        public object LcItemAt(int itemIdx)
        {
            // Returns null for an index outside [0, Count); otherwise the element at that
            // position.
            using (Elements.Lock())
            {
                if (itemIdx < 0 || itemIdx >= Elements.Count)
                {
                    return null;
                }
                return Elements[itemIdx];
            }
        }

        /// <summary>
        /// 对于集合中的成员
        /// 如果成员是AlbeDor.Core.LcGenericSet，则移除集合中键值对（键是“AlbeDor.Core.LcGenericSet.Key”）
        /// 否则移除集合中的成员
        /// </summary>
        /// <param name="itemIdx"></param>
        /// <returns>如果移除的是键值对，则返回键值对的AlbeDor.Core.LcGenericSet.Value，否则返回移除的成员</returns>
        public object RemoveLcItemAt(int itemIdx)
        {
            using (Elements.Lock())
            {
                return RemoveLcItemAtInternal(itemIdx);
            }
        }

        /// <summary>
        /// Caller must already hold Elements.Lock(). Order: before-events on element, space and
        /// document, each able to cancel; then the actual removal; then the after-events. Recording
        /// and spatial index removal happen only if nothing cancelled.
        /// </summary>
        private object RemoveLcItemAtInternal(int itemIdx)
        {
            if (itemIdx < 0 || itemIdx >= Elements.Count)
            {
                return null;
            }
            LcElement element = Elements[itemIdx];

            IDocumentRecord docRocord = null;
            if (Document?.DocRecord?.IsJustRecording() == true)
                docRocord = Document.DocRecord;

            docRocord?.StartRecordChange();

            // A local function so any cancel can return early while the record change opened above
            // is still committed afterwards.
            bool remove()
            {
                ObjectChangedEventArgs args = null;
                // Element events need the element, the space and the document to all allow events;
                // if Document is null the ?? false makes every condition false, so no events fire
                // and removal proceeds directly. One args object is created lazily with ??= and
                // shared by all handlers, so a cancel set by any of them is seen by the checks
                // that follow.
                if ((element.IsFireChangedEvent) && (IsFireChangedEvent && (Document?.IsFireChangedEvent ?? false)))
                {
                    element.OnObjectChangedBefore(args ??= new ObjectChangedEventArgs()
                    {
                        ElementSet = this,
                        Type = ObjectChangeType.Remove,
                        Target = element,
                        Index = itemIdx
                    });
                    if(args.IsCancel) { return false; }
                }
                if ( (IsFireChangedEvent && (Document?.IsFireChangedEvent ?? false)))
                {
                    OnObjectChangedBefore(args ??= new ObjectChangedEventArgs()
                    {
                        ElementSet = this,
                        Type = ObjectChangeType.Remove,
                        Target = element,
                        Index = itemIdx
                    });
                    if (args.IsCancel) { return false; }
                    Document?.OnObjectChangedBefore(args ??= new ObjectChangedEventArgs()
                    {
                        ElementSet = this,
                        Type = ObjectChangeType.Remove,
                        Target = element,
                        Index = itemIdx
                    });
                    if (args.IsCancel) { return false; }
                }

                // OnRemoveBefore runs while the element is still in the collection and parented;
                // Parent is cleared and DirtyType set to Delete only after RemoveAt.
                element.OnRemoveBefore(this);
                Elements.RemoveAt(itemIdx);
                element.DirtyType = DirtyType.Delete;
                element.Parent = null;
                element.OnRemoveAfter(this);

                if ( (element.IsFireChangedEvent)&&(IsFireChangedEvent && (Document?.IsFireChangedEvent ?? false)))
                {
                    // args is non-null here because the same condition created it in the
                    // before-phase.
                    element.OnObjectChangedAfter(args);
                }

                if ((IsFireChangedEvent && (Document?.IsFireChangedEvent ?? false)))
                {
                    OnObjectChangedAfter(element, args);
                    Document?.OnObjectChangedAfter(args);
                }
                return true;
            }

            bool ret = remove();
            if (ret)
            {
                // Records the original index and the element only for a completed removal.
                docRocord?.RecordCollectionRemoveChange(this, itemIdx, element);

                // 更新空间索引
                RemoveFromSpatialIndex(element);
            }

            docRocord?.CommitRecordChange();

        

            // Returns the removed element, or null if a handler cancelled the removal.
            return ret?element:null;
        }
        /// <summary>
        /// 插入成员
        /// </summary>
        /// <param name="itemIdx"></param>
        /// <param name="item"></param>
        public object InsertLcItem(int itemIdx, object item)
        {
            using (Elements.Lock())
            {
                return InsertLcItemInternal(itemIdx, item);
            }
        }

        /// <summary>
        /// Caller must hold the lock. Unlike removal, itemIdx may equal Count, which appends.
        /// Events, cancellation and recording mirror RemoveLcItemAtInternal, with
        /// ObjectChangeType.Insert.
        /// </summary>
        private object InsertLcItemInternal(int itemIdx, object item)
        {
            if (itemIdx < 0 || itemIdx > Elements.Count)
            {
                return null;
            }

            // One stopwatch is reused for two timings: the OnInsertAfter call and the
            // recording/index phase.
            Stopwatch sw = new Stopwatch();

            IDocumentRecord docRocord = null;
            if (Document?.DocRecord?.IsJustRecording() == true)
                docRocord = Document.DocRecord;

            docRocord?.StartRecordChange();

            var element = item as LcElement;
            bool add()
            {
                ObjectChangedEventArgs args = null;
                if ((element.IsFireChangedEvent) && (IsFireChangedEvent && (Document?.IsFireChangedEvent ?? false)))
                {
                    element.OnObjectChangedBefore(args ??= new ObjectChangedEventArgs()
                    {
                        ElementSet = this,
                        Type = ObjectChangeType.Insert,
                        Target = element,
                        Index = itemIdx
                    });
                    if (args.IsCancel) { return false; }
                }
                if ( (IsFireChangedEvent && (Document?.IsFireChangedEvent ?? false)))
                {
                    OnObjectChangedBefore(args ??= new ObjectChangedEventArgs()
                    {
                        ElementSet = this,
                        Type = ObjectChangeType.Insert,
                        Target = element,
                        Index = itemIdx
                    });
                    if (args.IsCancel) { return false; }
                    Document?.OnObjectChangedBefore(args ??= new ObjectChangedEventArgs()
                    {
                        ElementSet = this,
                        Type = ObjectChangeType.Insert,
                        Target = element,
                        Index = itemIdx
                    });
                    if (args.IsCancel) { return false; }
                }

                // Document and Parent are assigned before Insert, so OnInsertAfter and the
                // after-events see the element fully attached to this space; the space's Document
                // overwrites the element's own.
                element.OnInsertBefore(this);
                element.Document = Document;
                element.Parent = this;
                Elements.Insert(itemIdx, element);
                element.DirtyType = DirtyType.Add;
                // The stopwatch times only OnInsertAfter.
                sw.Restart();
                element.OnInsertAfter(this);
                sw.Stop();
                InsertElementsTime = sw.Elapsed.TotalMilliseconds;

                if ( (element.IsFireChangedEvent)&&(IsFireChangedEvent && (Document?.IsFireChangedEvent ?? false)))
                {
                    element.OnObjectChangedAfter(args);
                }

                if ( (IsFireChangedEvent && (Document?.IsFireChangedEvent ?? false)))
                {
                    OnObjectChangedAfter(element, args);
                    Document?.OnObjectChangedAfter(args);
                }

                return true;
            }

            bool ret = add();
            // Restarted here so InsertTreeTime covers recording, spatial index insertion and the
            // commit.
            sw.Restart();
            if (ret)
            {
                // Records the index and element only when the insert was not cancelled.
                docRocord?.RecordCollectionAddChange(this, itemIdx, element);

                // 插入时实时更新空间索引
                AddToSpatialIndex(element);
            }

            docRocord?.CommitRecordChange();
            sw.Stop();
            InsertTreeTime = sw.Elapsed.TotalMilliseconds;


            // Returns the inserted element, or null when the index was out of range or the insert
            // was cancelled.
            return ret ? element : null;
        }
        /// <summary>
        /// 修改集合的指定成员
        /// </summary>
        /// <param name="itemIdx"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public object SetLcItem(int itemIdx, object item)
        {
            // Replaces the item by a removal followed by an insert at the same index, both inside
            // one record change. If either throws, the record change is rolled back and null is
            // returned; otherwise the passed item is returned.
            using (Elements.Lock())
            {
                if (itemIdx < 0 || itemIdx >= Elements.Count)
                {
                    return null;
                }

                IDocumentRecord docRocord = null;
                if (Document?.DocRecord?.IsJustRecording() == true)
                    docRocord = Document.DocRecord;

                docRocord?.StartRecordChange();
                try
                {
                    RemoveLcItemAtInternal(itemIdx);
                    InsertLcItemInternal(itemIdx, item);
                    docRocord?.CommitRecordChange();
                    return item;
                }
                catch (Exception)
                {
                    docRocord?.RollBackRecordChange();
                    return null;
                }
            }
        }

        /// <summary>
        /// 添加元素
        /// </summary>
        /// <param name="elements"></param>
        public void AddElements(IEnumerable<LcElement> elements)
        {
            // Does not insert the given objects. It reads their geometry and creates new elements
            // through the Add helpers; elements of any other type are ignored. The checks run in
            // this order, so the first matching type decides which helper is used.
            foreach (var item in elements)
            {
                if(item is Line)
                {
                    AddLine((item as Line).Start, (item as Line).End);
                }
                else if (item is LcCircle)
                {
                    AddCircle((item as LcCircle).Center, (item as LcCircle).Radius);
                }
                else if (item is LcEllipse)
                {
                    var e = item as LcEllipse;
                    AddEllipse(e.Center, e.Rotation, e.RadiusX, e.RadiusY, e.StartAngle, e.EndAngle);
                }
                else if (item is LcArc)
                {
                    var a = item as LcArc;
                    AddArc(a.Center, a.Radius, a.StartAngle, a.EndAngle, a.Startp, a.Endp, a.Midp);
                }
                else if (item is LcRay)
                {
                    AddRay1((item as LcRay).StartPoint, (item as LcRay).Direction);
                }
                else if (item is LcXLine)
                {
                    AddXLine1((item as LcXLine).StartPoint, (item as LcXLine).Direction);
                }
                else if (item is LcPolyLine)
                {
                    AddPolyline((item as LcPolyLine).Curve2ds.ToList());
                }
            }
        }

        #region 二维空间接口
        /// <summary>
        /// Clip areas attached to this space; none of the code here reads or writes them.
        /// </summary>
        public LcClipAreaCollection ClipAreas { get; set; }

        /// <summary>
        /// Clones the box before translating so the spatial index can be updated from the old
        /// position; the space's cached BoundingBox is not reset.
        /// </summary>
        public void MoveElement(LcElement element, double dx, double dy)
        {
            Box2 oldBox=element.BoundingBox.Clone();
            element.Translate(dx, dy);
            RestElementTree(element,oldBox);
        }
        /// <summary>
        /// Builds the circle with its constructor; InsertElement then initializes it for this
        /// document because a new element's Id is checked there.
        /// </summary>
        public LcCircle AddCircle(Vector2 center, double radius)
        {
            LcCircle circle = new LcCircle(center, radius);
            InsertElement(circle);

            return circle;
        }

        public DimRadial AddDimRadial(Vector2 center, Vector2 intersection,LcText dimtext)
        {
            // Requires Document to be set, since the object is created through it.
            DimRadial dimRadial = Document.CreateObject<DimRadial>();
            dimRadial.Center = center;
            dimRadial.ChordPoint = intersection;
            dimRadial.DimText = dimtext;
            InsertElement(dimRadial);
            return dimRadial;
        }

        /// <summary>
        /// 创建椭圆
        /// </summary>
        /// <param name="center"></param>
        /// <param name="rotation"></param>
        /// <param name="radiusX"></param>
        /// <param name="radiusY"></param>
        /// <returns></returns>
        public LcEllipse AddEllipse(Vector2 center, double rotation, double radiusX, double radiusY)
        {
            // This overload sets only center, rotation and radii and does not assign Curve, unlike
            // the overload with angles.
            var e = Document.CreateObject<LcEllipse>();
            e.Center = center;
            e.Rotation = rotation;
            e.RadiusX = radiusX;
            e.RadiusY = radiusY;
            InsertElement(e);
            return e;
        }

        /// <summary>
		/// 创建椭圆
		/// </summary>
		/// <param name="center">椭圆中心</param>
		/// <param name="rotation">椭圆的整体旋转角度（单位：弧度）（0度表示沿着X轴，90度表示沿着Y轴）</param>
		/// <param name="radiusX">沿着X轴的半径</param>
		/// <param name="radiusY">沿着Y轴的半径</param>
		/// <param name="startAngle">起止角度（单位：弧度）（0度表示沿着X轴，90度表示沿着Y轴）</param>
		/// <param name="endAngle">结束角度（单位：弧度）（0度表示沿着X轴，90度表示沿着Y轴）</param>
		/// <param name="isClockwise">是否是顺时针的</param>
		/// <returns></returns>
		public LcEllipse AddEllipse(Vector2 center, double rotation, double radiusX, double radiusY, 
            double startAngle, double endAngle, bool isClockwise = false)
        {
            // Builds the Ellipse2d curve and also mirrors each parameter into the element's
            // properties, so both views of the ellipse agree.
            LcEllipse ellipse = Document.CreateObject<LcEllipse>();
            ellipse.Curve = new Ellipse2d(center.X, center.Y,
                                    radiusX, radiusY,
                                    startAngle, endAngle, isClockwise, rotation);
            ellipse.Center = center;
            ellipse.Rotation = rotation;
            ellipse.RadiusX = radiusX;
            ellipse.RadiusY = radiusY;
            ellipse.StartAngle = startAngle;
            ellipse.EndAngle = endAngle;
            ellipse.IsClockwise = isClockwise;
            InsertElement(ellipse);
            return ellipse;
        }
        /// <summary>
        /// Stores a clone of the given vector as the point's position.
        /// </summary>
        public LcPoint AddPoint(Vector2 point)
        {
            LcPoint lcpoint = new LcPoint();
            lcpoint.Point = point.Clone();
            InsertElement(lcpoint);
            return lcpoint;
        }

        public LcLine AddLine(Vector2 start, Vector2 end)
        {
            Line line = new Line(start.Clone(), end.Clone());
            InsertElement(line);
            return line;
        }

        public LcRay AddRay(Vector2 start, Vector2 end)
        {
            // Direction is the normalized vector from start to end; e.g. start (1,1), end (4,5)
            // gives delta (3,4) and direction (0.6,0.8).
            var delta = end - start;
            Vector2 direction = delta.Normalize();
            LcRay ray = Document.CreateObject<LcRay>();
            ray.StartPoint = start;
            ray.Direction = direction;
            InsertElement(ray);
            return ray;
        }

        public LcWipeOut AddWipeOut(Polygon2d polygon2, LcWipeOut.BorderStyle borderStyle)
        {
            LcWipeOut wipeOut = Document.CreateObject<LcWipeOut>();
            wipeOut.Curve = polygon2;
            wipeOut.borderStyle = borderStyle;
            InsertElement(wipeOut);
            return wipeOut;
        }

        /// <summary>
        /// Takes the direction exactly as given, without normalizing; AddElements uses this to copy
        /// an existing ray.
        /// </summary>
        public LcRay AddRay1(Vector2 start, Vector2 direction)
        {
            LcRay ray = Document.CreateObject<LcRay>();
            ray.StartPoint = start;
            ray.Direction = direction;
            InsertElement(ray);
            return ray;
        }

        /// <summary>
        /// Same construction as AddRay, producing an infinite line through start in the normalized
        /// start-to-end direction.
        /// </summary>
        public LcXLine  AddXLine(Vector2 start, Vector2 end)
        {
            var delta = end - start;
            Vector2 direction = delta.Normalize();
            LcXLine xline = Document.CreateObject<LcXLine>();
            xline.StartPoint = start;
            xline.Direction = direction;
            InsertElement(xline);
            return xline;
        }
        /// <summary>
        /// Like AddRay1, uses the direction unchanged.
        /// </summary>
        public LcXLine AddXLine1(Vector2 start,Vector2 dir)
        {
            LcXLine xline = Document.CreateObject<LcXLine>();
            xline.StartPoint = start;
            xline.Direction = dir;
            InsertElement(xline);
            return xline;
        }
        #endregion

        /// <summary>
        /// Not serialized; it is filled by inserts and removals, and RebuildSpatialIndex replaces
        /// it wholesale.
        /// </summary>
        [JsonIgnore] public IGlobalSpatialIndex SpatialIndex { get; protected set; } = SpatialIndexFactory.CreateGlobal();

        /// <summary>
        /// Keys written here must match the ones FromDictionary reads. Elements is written unless
        /// IgnoreElements is set; combination sets and marking collections are written only when
        /// non-null and non-empty.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            if (!IgnoreElements)
                dict.Add("Elements", Elements);

            if (CombinationSets != null && CombinationSets.Count > 0)
                dict.Add("CombinationSets", CombinationSets);

            if (FusionMarkings != null && FusionMarkings.Count > 0)
            {
                dict.Add("FusionMarkings", FusionMarkings);
            }
            if(OcclusionMarkings!=null && OcclusionMarkings.Count>0)
            {
                dict.Add("OcclusionMarkings", OcclusionMarkings);
            }
            if(HostManagerMarkings!=null && HostManagerMarkings.Count>0)
            {
                dict.Add("HostManagerMarkings",HostManagerMarkings);
            }

            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Elements is replaced with an empty collection unless IgnoreElements is set, and then
            // filled from the "Elements" entry with this space as parent. Missing marking keys
            // leave the current collections unchanged.
            if (!IgnoreElements)
                Elements = new ElementCollection();
            props.GetElements<ElementCollection, LcElement>("Elements", Document, this, Elements);
            if (props.ContainsKey("CombinationSets"))
                CombinationSets = props.GetObjects<CombinationSetCollection, LcCombinationSet>("CombinationSets");
            if (props.ContainsKey("FusionMarkings"))
            {
                FusionMarkings = props.GetObjects<FusionMarkingCollection, LcFusionMarking>("FusionMarkings");
            }
            if(props.ContainsKey("OcclusionMarkings"))
            {
                OcclusionMarkings = props.GetObjects<OcclusionMarkingCollection, LcOcclusionMarking>("OcclusionMarkings");
            }
            if (props.ContainsKey("HostManagerMarkings"))
            {
                HostManagerMarkings = props.GetObjects<HostManagerMarkingCollection, LcHostManagerMarking>("HostManagerMarkings");
            }
        }

        #region 添加元素

        /// <summary>
        /// Copies each vector into a new Vector2 so the arc does not share point objects with the
        /// caller; Curve and the mirrored properties are set from the same arguments.
        /// </summary>
        public LcArc AddArc(Vector2 center, double radius, double startAngle, double endAngle, Vector2 startp, Vector2 endp, Vector2 midp)
        {
            LcArc arc = Document.CreateObject<LcArc>();
            arc.Curve = new Arc2d(startAngle, endAngle, center, radius, false);
            arc.Center = new Vector2(center.X, center.Y);
            arc.Radius = radius;
            arc.Startp = new Vector2(startp.X, startp.Y);
            arc.Endp = new Vector2(endp.X, endp.Y);
            arc.Midp = new Vector2(midp.X, midp.Y);
            arc.StartAngle = startAngle;
            arc.EndAngle = endAngle;
            if(arc!= null)
            {
                InsertElement(arc);
            }
            return arc;
        }

        /// <summary>
        /// Inserts the given dimension object itself rather than a copy.
        /// </summary>
        public  LcDim AddLcDim(LcDim lcDim)
        {
            InsertElement(lcDim);
            return lcDim;
        }

        /// <summary>
        /// Wraps the curve list in a new Polyline2d; the list object itself is stored, not copied.
        /// </summary>
        public LcPolyLine AddPolyline(List<Curve2d> curve2Ds, bool isClosed = false)
        {
            LcPolyLine lcPolyline = new LcPolyLine();
            lcPolyline.PolyLine = new Polyline2d {Curve2ds = curve2Ds };
            lcPolyline.IsClosed= isClosed;
            InsertElement(lcPolyline);
            
            return lcPolyline;
        }

        /// <summary>
        /// 添加多段线
        /// </summary>
        /// <param name="curve2Ds"></param>
        /// <param name="isClosed"></param>
        /// <returns></returns>
        public LcPolyLine AddPolyline(LcListCurve curve2Ds, bool isClosed = false)
        {
            // Overload that assigns the LcListCurve directly to Curve2ds instead of building a
            // Polyline2d.
            LcPolyLine lcPolyline = new LcPolyLine();
            lcPolyline.Curve2ds = curve2Ds;
            lcPolyline.IsClosed = isClosed;
            InsertElement(lcPolyline);

            return lcPolyline;
        }

        public LcSpline AddSpLine(Curve2d curve2D)
        {
            // Requires Document to be set; the given curve object is assigned to the spline as is.
            LcSpline spline = Document.CreateObject<LcSpline>();
            spline.Curve = curve2D;
            InsertElement(spline);
            return spline;
        }
        #endregion

        /// <summary>
        /// 将可见元素放入单独的渲染空间
        /// </summary>
        /// <returns></returns>
        public ISpatialIndex GetRenderSpatialIndex()
        {
            // Builds a new index on every call, independent of SpatialIndex, holding only elements
            // that are both visible and renderable at the moment of the call; the list copy is
            // taken before filtering.
            var index = SpatialIndexFactory.CreateGlobal();

            List<LcElement> lcElements = new List<LcElement>();
            lcElements.AddRange(Elements.ElementList);

            index.AddRange(lcElements.Where(e => e.GetVisible() && e.Renderable));
            return index;
        }

    }
}
