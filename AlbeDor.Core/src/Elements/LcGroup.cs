/*
 * Implements a group element that owns child elements in an ElementCollection and derives its
 * bounding box as the union of their boxes. It forwards selection, hit-testing, Translate,
 * ApplyMatrix, Scale, Rotate and Mirror to those children. Membership changes funnel through
 * InsertLcItemInternal and RemoveLcItemAtInternal, which expect the caller to hold
 * Elements.Lock(), open a change record while the document is recording, and delegate to docInsert
 * or docRemove. Those two raise cancellable before-events on the child, the group and the document
 * in that order, change the collection only if nobody cancels, and then raise the after-events.
 * MainEleId names one child and is cleared when that child leaves.
 */
using AlbeDor.MathLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using IObject = AlbeDor.MathLib.IObject;

namespace AlbeDor.Core.Elements
{
    public class LcGroup : LcElement, IElementSet, ILcCollection, IBoundingBox
    {
        /// <summary>
        /// Set only through SetProp, which also gives the collection a getter for this group's
        /// Document.
        /// </summary>
        private CombinationSetCollection _combinationSets;
        public const int PN_CombinationSets = 10100;
        public CombinationSetCollection CombinationSets 
        {
            get => _combinationSets;
            set => SetProps((PN_CombinationSets, value));
        }
        /// <summary>
        /// 不序列化（用于记录框选选中的物体）
        /// </summary>
        public List<long> eleIds { get; set; }
        public bool IsPlck { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// 0 means no main element: the MainEle setter stores it for non-members, docRemove resets
        /// to it, and ToDictionary leaves it out.
        /// </summary>
        public long MainEleId { get; set; }

        public LcElement MainEle {
            get => this.Elements[MainEleId];
            set {
                if (this.Elements.Contains(value)) 
                    MainEleId = value.Id;
                else
                    MainEleId = 0;
            }
        }
        bool isSelected = false;
        public override bool IsSelected {
            get => isSelected;
            // The getter reports only the group's own flag. The setter pushes the same value onto
            // every child, so a child's selection changed later on its own is not reflected here.
            set {
                isSelected = value;
                foreach (var el in this.Elements)
                {
                    el.IsSelected = value;
                }
            }
        }
        [JsonInclude]
        public ElementCollection Elements { get; set; } = new ElementCollection();
        public LcGroup() : base()
        {
            Type = BuiltinElementType.Group;
            // This is half the condition docInsert and docRemove test before raising group events;
            // the document's own flag must also be true.
            IsFireChangedEvent = true;
            eleIds = new List<long>();
        }
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            // src must be an LcGroup, because any other element makes tmp_group null and the loop
            // then throws.
            var tmp_group = src as LcGroup;
            this.Elements.Clear();
            foreach (var ele in tmp_group.Elements) 
            {
                // Each child is cloned and initialised against this group's document, then added
                // straight to Elements, so docInsert's events, parent assignment and change
                // records take no part.
                var new_ele =ele.Clone();
                new_ele.Initilize(Document);
                this.Elements.Add(new_ele);
                // The main element is remapped by identity: when the original child is src's main
                // element, its clone becomes this group's main element. The MainEle setter accepts
                // the clone because it was just added.
                if (ele == tmp_group.MainEle) 
                    MainEle = new_ele;
            }
            Name = tmp_group.Name;
            Description = tmp_group.Description;
        }
        public override LcElement Clone()
        {
            var ret = Document.CreateObject<LcGroup>();
            ret.Copy(this);
            // OnGroupCloneAfter runs on the original group's children and receives the original
            // group, once the copy has been fully built.
            foreach (var item in this.Elements) 
            {
                item.OnGroupCloneAfter(this);
            }
            return ret;
        }
        /// <summary>
        /// 包围盒
        /// </summary>
        /// <returns></returns>
        public override Box2 GetBoundingBox()
        {
            // Children are unioned in collection order, and a group with no children returns
            // Box2.Empty.
            Box2 box = Box2.Empty;
            foreach (var ele in Elements)
            {
                box.Union(ele.GetBoundingBox());
            }
            return box;
        }
        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            Box2 box = Box2.Empty;
            foreach (var ele in Elements)
            {
                box.Union(ele.GetBoundingBox(matrix));
            }
            return box;
        }
        /// <summary>
        /// 设置选中索引
        /// </summary>
        /// <param name="integer">索引号</param>
        /// <returns>是否设置成功</returns>
        public override bool SetIntEger(int integer)
        {
            // Every child receives the same integer and their results are ignored, so this returns
            // true even when no child accepted it.
            int count = Elements.Count();
            for (int i = 0; i < count; i++)
            {
                Elements[i].SetIntEger(integer);
            }
            return true;
        }
        /// <summary>
        /// 根据 box 与 Elements 相交的 boundingBox获取Elemnets的子元素
        /// </summary>
        /// <param name="bbox"></param>
        /// <returns></returns>
        public override Dictionary<LcElement, Matrix3> GetChildElementsBybox(Box2 bbox)
        {
            Dictionary<LcElement, Matrix3> dic = new Dictionary<LcElement, Matrix3>();
            int count = Elements.Count();
            for (int i = 0; i < count; i++)
            {
                // The child's cached BoundingBox is a cheap filter, and only children that overlap
                // bbox are asked for their own children.
                if (Elements[i].BoundingBox.IntersectsBox(bbox))
                {
                    //在与包围盒相交的物体中筛选子元素
                    Dictionary<LcElement, Matrix3> elementMaterix = Elements[i].GetChildElementsBybox(bbox);
                    foreach (var item in elementMaterix)
                    {
                        // Dictionary.Add throws ArgumentException if two children report the same
                        // element key.
                        dic.Add(item.Key, item.Value);
                    }
                }
            }
            return dic;
        }
        /// <summary>
        /// 判断多边形是否包含组的包围盒或与任一子元素相交
        /// </summary>
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // The quick accept compares against the polygon's bounding box rather than its
            // outline. Otherwise the first child that intersects the polygon decides.
            if (testPoly.BoundingBox.ContainsBox(BoundingBox))
            {
                return true;
            }
            foreach (var item in Elements)
            {
                if (item.IntersectWithBox(testPoly))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 判断Group下所有元素是否都被多边形包含
        /// </summary>
        /// <param name="testPoly"></param>
        /// <returns></returns>
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // Quick reject when the boxes do not overlap. Otherwise every child must be included,
            // and the first child that is not ends the check with false.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            foreach (var item in Elements)
            {
                if (!item.IncludedByBox(testPoly))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 使用平移方式移动元素
        /// </summary>
        /// <param name="dx">X方向的偏移量</param>
        /// <param name="dy">y方向的偏移量</param>
        public override void Translate(double dx, double dy)
        {
            foreach (var item in Elements)
            {
                item.Translate(dx, dy);
            }
            // Marks the group itself as changed after the children have moved, then drops the
            // cached box so it is rebuilt from their new positions.
            DirtyType = DirtyType.Change;
            ResetBoundingBox();
        }
        /// <summary>
        /// 通过矩阵完成变换
        /// </summary>
        /// <param name="matrix"></param>
        /// <returns></returns>
        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            foreach (var item in Elements)
            {
                item.ApplyMatrix(matrix);
            }
            DirtyType = DirtyType.Change;
            ResetBoundingBox();
            // The children's return values are ignored; the group returns itself so calls can be
            // chained.
            return this;
        }

        /// <summary>
        /// 缩放元素
        /// </summary>
        /// <param name="basePoint">缩放基准点</param>
        /// <param name="scaleFactor">缩放比例</param>
        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            foreach (var item in Elements)
            {
                item.Scale(basePoint, scaleFactor);
            }
            // The cached box is reset only after every child has been scaled, so it is rebuilt
            // from their new extents.
            ResetBoundingBox();
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            foreach (var item in Elements)
            {
                item.Rotate(basePoint, rotateAngle);
            }
            ResetBoundingBox();
        }
        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            foreach (var item in Elements)
            {
                item.Mirror(axisStart, axisEnd);
            }
            ResetBoundingBox();
        }
        protected override bool SetProp(int propId, object propVal)
        {
           // Base ids take precedence. True is returned both when the base handled the id and when
           // PN_CombinationSets was set here, and this case does not reset the bounding box.
           if(!base.SetProp(propId, propVal))
            {
                if (propId == PN_CombinationSets)
                {
                    var oldVal = _combinationSets;
                    OnPropertyChangedBefore(nameof(CombinationSets), oldVal, propVal);
                    _combinationSets = propVal as CombinationSetCollection;
                    // The value must be non-null or this line throws. The lambda reads Document
                    // each time it runs, so it follows the group if its document changes later.
                    _combinationSets.DocumentGetter = () => Document;
                    OnPropertyChangedAfter(nameof(CombinationSets), oldVal, propVal);
                }
                else return false;
            }           
            return true;
        }
        protected override object GetProp(int propId)
        {
            var value = base.GetProp(propId);
            if (value != null) return value;
            // Same order as SetProp: the base result first, then CombinationSets, and null for any
            // other id.
            if (propId == PN_CombinationSets) return _combinationSets;
            return value;
        }
        #region ELementSet
        public IEnumerable<LcElement> GetElements()
        {
            return ElementSetExtensions.GetElements(this, true);
        }

        public void InsertElement(LcElement element)
        {
            // The element must not be null. An element from another document is initialised
            // against this one first, and when the group has no document the element keeps its
            // own.
            if(element.Document!=this.Document && Document != null)
            {
                element.Initilize(Document);
            }
            // Appends at index Count while holding the lock that InsertLcItemInternal requires.
            using(Elements.Lock())
            {
                InsertLcItemInternal(Elements.Count, element);
            }
        }

        public bool RemoveElement(LcElement element)
        {
            using (this.Elements.Lock())
            {
                if (element == null)
                {
                    return false;
                }
                if (!Elements.Contains(element))
                {
                    return false;
                }

                // Both lookups run inside the same lock as the removal. The result is true only
                // when docRemove was not cancelled.
                int i = Elements.IndexOf(element);
                return RemoveLcItemAtInternal(i) != null;
            }
        }

        public void InsertElements(IEnumerable<LcElement> elements)
        {
            IDocumentRecord docChangeRecord = null;
            // The batch is bracketed by a change record only while the document reports
            // IsJustRecording. Each insert below opens and commits its own record nested inside
            // it.
            if (Document?.DocRecord?.IsJustRecording() == true)
            {
                docChangeRecord = Document.DocRecord;
            }

            docChangeRecord?.StartRecordChange();
            try
            {
                // Returning here still runs the finally block, so a record that was started is
                // always committed.
                if (elements == null)
                {
                    return;
                }
                using (this.Elements.Lock())
                {
                    foreach (var e in elements)
                    {
                        // Entries must be non-null, since e.Document is read before anything else.
                        if (e.Document != this.Document && Document != null)
                        {
                            e.Initilize(Document);
                        }
                        InsertLcItemInternal(Elements.Count, e);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                docChangeRecord?.CommitRecordChange();
            }


        }

        public void RemoveElements(IEnumerable<LcElement> elements)
        {
            IDocumentRecord docChangeRecord = null;
            if (Document?.DocRecord?.IsJustRecording() == true)
            {
                docChangeRecord = Document.DocRecord;
            }

            docChangeRecord?.StartRecordChange();
            try
            {
                if (elements != null)
                {
                    using (Elements.Lock())
                    {
                        foreach (var e in elements)
                        {
                            // Nulls and non-members are skipped. The index is looked up afresh for
                            // each element because every removal shifts later indices down by one.
                            if (e == null) continue;
                            if (Elements.Contains(e))
                            {
                                int i = Elements.IndexOf(e);
                                RemoveLcItemAtInternal(i);
                            }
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
                docChangeRecord?.CommitRecordChange();
            }
        }

        /// <summary>
        /// Public entry that takes the lock; the Internal variants assume the caller already holds
        /// it.
        /// </summary>
        public object InsertLcItem(int itemIdx, object item)
        {
            using (Elements.Lock())
            {
                return InsertLcItemInternal(itemIdx, item);
            }
        }
        private object InsertLcItemInternal(int itemIdx, object item)
        {
            // Valid positions run from 0 to Count inclusive, where Count means append. With 3
            // children, index 3 appends and index 4 returns null before any record is opened.
            if (itemIdx < 0 || itemIdx > Elements.Count)
            {
                return null;
            }

            IDocumentRecord docChangeRecord = null;
            if (Document?.DocRecord?.IsJustRecording() == true)
            {
                docChangeRecord = Document.DocRecord;
            }

            docChangeRecord?.StartRecordChange();

            // An item that is not an LcElement becomes null here and docInsert would throw on it,
            // so callers must pass an LcElement.
            LcElement element = item as LcElement;
            var ret = docInsert(element, itemIdx);
            if (ret)
            {
                // The collection change is recorded only when docInsert was not cancelled, but the
                // record opened above is committed either way.
                docChangeRecord?.RecordCollectionAddChange(this, itemIdx, element);
                ResetBoundingBox();
            }

            docChangeRecord?.CommitRecordChange();
            return ret ? element : null;
        }
        public object LcItemAt(int itemIdx)
        {
            using (Elements.Lock())
            {
                // Reads are bounded to 0..Count-1 and return null outside that range instead of
                // throwing.
                if (itemIdx < 0 || itemIdx >= Elements.Count)
                {
                    return null;
                }

                return Elements[itemIdx];
            }
        }
        public object RemoveLcItemAt(int itemIdx)
        {
            using (Elements.Lock())
            {
                return RemoveLcItemAtInternal(itemIdx);
            }
        }
        private object RemoveLcItemAtInternal(int itemIdx)
        {
            if (itemIdx < 0 || itemIdx >= Elements.Count)
            {
                return null;
            }

            // The element is captured before removal so that it can still be recorded and returned
            // afterwards.
            LcElement element = Elements[itemIdx];

            IDocumentRecord docChangeRecord = null;
            if (Document?.DocRecord?.IsJustRecording() == true)
            {
                docChangeRecord = Document.DocRecord;
            }

            docChangeRecord?.StartRecordChange();

            var ret = docRemove(element, itemIdx);
            if (ret)
            {
                ResetBoundingBox();
                docChangeRecord?.RecordCollectionRemoveChange(this, itemIdx, element);
            }

            docChangeRecord?.CommitRecordChange();

            return ret ? element : null;
        }
        public object SetLcItem(int itemIdx, object item)
        {
            using (Elements.Lock())
            {
                // Replacement is a removal followed by an insert at the same index. The removal
                // lowers Count by one, so the index stays in the insert range: with 3 children,
                // index 2 is removed leaving 2, and inserting at 2 appends.
                if (itemIdx < 0 || itemIdx >= Elements.Count)
                {
                    return null;
                }



                IDocumentRecord docChangeRecord = null;
                if (Document?.DocRecord?.IsJustRecording() == true)
                {
                    docChangeRecord = Document.DocRecord;
                }

                docChangeRecord?.StartRecordChange();

                // Both steps share the outer record, and an exception rolls that record back and
                // yields null.
                try
                {
                    RemoveLcItemAtInternal(itemIdx);
                    InsertLcItemInternal(itemIdx, item);
                    docChangeRecord?.CommitRecordChange();
                    return item;
                }
                catch (Exception)
                {
                    docChangeRecord?.RollBackRecordChange();
                    return null;
                }

            }
        }

        public override System.Collections.Generic.Dictionary<string, PropertyObject> ToDictionary(System.Collections.Generic.Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // Only non-empty values are written, so FromDictionary treats each key as optional.
            // This override writes neither eleIds nor IsPlck.
            if (!string.IsNullOrEmpty(Name))
                dict.Add("Name", Name);
            if (!string.IsNullOrEmpty(Description))
                dict.Add("Description", Description);

            if(Elements.Count > 0)
                dict.Add("Elements", Elements);
            if(CombinationSets != null && CombinationSets.Count > 0)
                dict.Add("CombinationSets", CombinationSets);
            if(MainEleId > 0)
                dict.Add("MainEleId", MainEleId);
            return dict;
        }
        public override void FromDictionary(System.Collections.Generic.Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // A missing key leaves the current value untouched.
            if (props.ContainsKey("Name"))
                Name = props.GetString("Name");
            if (props.ContainsKey("Description"))
                Description = props.GetString("Description");
            if(props.ContainsKey("Elements"))
            {
                // Elements is replaced with a fresh collection, which the reader fills, receiving
                // this group's document and the group itself.
                Elements = new ElementCollection();
                props.GetElements<ElementCollection, LcElement>("Elements", Document, this, Elements);
            }
            if (props.ContainsKey("CombinationSets"))
                CombinationSets = props.GetObjects<CombinationSetCollection, LcCombinationSet>("CombinationSets");
            if (props.ContainsKey("MainEleId"))
                MainEleId = props.GetLong("MainEleId");
        }

        private bool docInsert(LcElement e, int itemIdx)
        {
            // One args object is created lazily and shared by every handler. A cancel set by the
            // child, the group or the document is therefore seen by the checks that follow, and
            // the after-events receive the same instance.
            ObjectChangedEventArgs args = null;

            // Group events need both the group's and the document's flags, and child events also
            // need the child's own flag. For example, with a group that fires events and a child
            // that does not, only the child's before and after calls are skipped.
            bool changeEvent = this.IsFireChangedEvent && Document?.IsFireChangedEvent == true;
            var spChangeEvent = e.IsFireChangedEvent && changeEvent;
            if (spChangeEvent)
            {
                e.OnObjectChangedBefore(args = args ?? new ObjectChangedEventArgs() { Type = ObjectChangeType.Insert, Target = e, Group = this, Index = itemIdx });
                if (args.IsCancel)
                    return false;
            }

            if (changeEvent)
            {
                OnObjectChangedBefore(args = args ?? new ObjectChangedEventArgs() { Type = ObjectChangeType.Insert, Target = e, Group = this, Index = itemIdx });
                if (args.IsCancel)
                    return false;
                Document?.OnObjectChangedBefore(args= args ?? new ObjectChangedEventArgs() { Type = ObjectChangeType.Insert, Target = e, Group = this, Index = itemIdx });
                if (args.IsCancel)
                    return false;
            }
            // Past the cancellation checks the insert always completes. The child takes this
            // group's document and parent before it enters Elements.
            e.OnInsertBefore(this);
            e.Document = Document;
            e.Parent = this;
            Elements.Insert(itemIdx, e);
            // 放入脏集标记变更类型
            e.DirtyType = DirtyType.Add;
            e.OnInsertAfter(this);
            if (spChangeEvent)
                e.OnObjectChangedAfter(args);

            if (changeEvent)
            {
                // The element is already in this group here, so its own after event has bubbled
                // up to this group; only when it fires no events is the group told directly.
                if (!spChangeEvent)
                    OnObjectChangedAfter(e, args);
                // The document's after-event comes last, once the group has been notified one way
                // or the other.
                Document?.OnObjectChangedAfter(args);
            }
            return true;
        }
        /// <summary>
        /// 在组中移除元素（卸载所有事件）
        /// </summary>
        /// <param name="e"></param>
        /// <param name="itemIdx"></param>
        /// <returns></returns>
        private bool docRemove(LcElement e, int itemIdx)
        {
            ObjectChangedEventArgs args = null;

            bool changeEvent = this.IsFireChangedEvent && Document?.IsFireChangedEvent == true;
            var spChangeEvent = e.IsFireChangedEvent && changeEvent;
            if (spChangeEvent)
            {
                // Cancellation follows the same child, group, document order as docInsert. A
                // cancel leaves the child in place and makes the caller return null or false.
                e.OnObjectChangedBefore(args = args ?? new ObjectChangedEventArgs() { Group = this, Type = ObjectChangeType.Remove, Target = e, Index = itemIdx });
                if (args.IsCancel)
                    return false;
            }
            if (changeEvent)
            {
                OnObjectChangedBefore(args = args ?? new ObjectChangedEventArgs() { Group = this, Type = ObjectChangeType.Remove, Target = e, Index = itemIdx });
                if (args.IsCancel)
                    return false;

                Document?.OnObjectChangedBefore(args = args ?? new ObjectChangedEventArgs() { Group = this, Type = ObjectChangeType.Remove, Target = e, Index = itemIdx });
                if (args.IsCancel)
                    return false;
            }
            e.OnRemoveBefore(this);
            Elements.RemoveAt(itemIdx);

            // 放入脏集
            e.DirtyType = DirtyType.Delete;
            // The parent link is cleared only after the child has left Elements, and before
            // OnRemoveAfter runs.
            e.Parent = null;
            e.OnRemoveAfter(this);
            if (spChangeEvent)
                e.OnObjectChangedAfter(args);

            if (changeEvent)
            {
                // Unlike docInsert, the group's after-event fires here whether or not the child
                // raised its own.
                OnObjectChangedAfter(e, args);
                Document?.OnObjectChangedAfter(args);
            }
            // MainEleId is cleared last, so after-event handlers still see the removed child as
            // the main element.
            if (MainEleId == e.Id)
                MainEleId = 0;
            return true;
        }
        #endregion




    }
}
