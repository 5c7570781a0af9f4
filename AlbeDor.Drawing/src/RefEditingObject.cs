/*
 * Lets a user edit the contents of a container reference in place. Each element of the referenced
 * container is cloned into this editing set, moved into view space by TargetMatrix, and linked
 * back to its source through Host. Two handlers send edits back to the container: a property
 * change on a copy is re-applied to its source after the inverse transform, and an insert or
 * remove in the set is mirrored in the container. Fusion and occlusion markings are cloned into
 * local collections, and component copies are rebound to those clones. A restore point taken at
 * the end of Init is what DiscardChange rolls back to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using Newtonsoft.Json;
using static AlbeDor.Core.LcDocument;

namespace AlbeDor.Drawing
{
    public class RefEditingObject : ViewportEditingObject
    {
        public RefEditingObject(ViewportRuntime vportRt, LcObject host) : base(vportRt, host)
        {
        }
        #region 属性
        public LcContainerRef[] RefLinks
        {
            get;set;
        }
        //TargetRef
        public LcContainerRef Target
        {
            // The reference is stored in the inherited Host, so the getter returns null when Host
            // is not an LcContainerRef.
            set { Host = value; }
            get { return Host as LcContainerRef; }
        }
        /// <summary>
        /// Created at the end of Init and restored by DiscardChange when IsChange is set.
        /// </summary>
        public IRecordRestorePoint RecordRestorePoint
        {
            get;set;
        }
        #endregion
        #region 方法
        /// <summary>
        /// Only events whose sender is the changed object itself are mirrored into the container;
        /// any other notification is ignored.
        /// </summary>
        private void RefEditingObject_ObjectChangedAfter(object sender, ObjectChangedEventArgs e)
        {
            //如果是原生对象变更事件
            if (sender == e.Target)
            {
                LcElement orign = e.Target as LcElement;
                //插入
                if (e.Type == ObjectChangeType.Insert)
                {
                    // The new view-space element is brought back into container space by inverting
                    // a clone of TargetMatrix. For example, if TargetMatrix translates by (100,0),
                    // an element drawn at (150,20) is stored in the container at (50,20).
                    LcElement element = orign.Clone().ApplyMatrix(TargetMatrix.Clone().Invert());
                    // A clone whose Id is -1 is initialized against the original's document before
                    // it enters the container.
                    if (element.Id == -1)
                    {
                        element.Initilize(orign.Document);
                    }
                    // Inserting at e.Index keeps the container in the same order as the editing
                    // set.
                    Target.Container.InsertElement(e.Index, element);
                    // Linking the new element as Host and subscribing here means later property
                    // edits on it reach the container through CopyEle_PropertyChangedAfter.
                    orign.Host = element;
                    orign.PropertyChangedAfter += CopyEle_PropertyChangedAfter;
                }
                //删除
                else if (e.Type == ObjectChangeType.Remove)
                {
                    // The linked source is removed from the container, and the link is cleared.
                    Target.Container.RemoveElement(orign.Host);
                    orign.Host = null;
                }
                //记录
                IsChange = true;
            }
        }
        //引用元素属性变化
        private void CopyEle_PropertyChangedAfter(object sender, PropertyChangedEventArgs e)
        {
            // e.Object is the edited view-space copy, and its Host is the source element in the
            // container.
            LcElement orign = e.Object as LcElement;
            LcElement copyEle = orign.Clone().ApplyMatrix(TargetMatrix.Clone().Invert());
            //原生对象复制
            bool isFireChangedEvent = orign.Host.IsFireChangedEvent;
            orign.Host.IsFireChangedEvent = false;
            orign.Host.Copy(copyEle);
            // Component instances rebuild their cache, while other elements only recompute their
            // bounding box.
            if (orign.Host is IComponentInstance compInstance)
            {
                compInstance.ResetCache();
            }
            else
            {
                orign.Host.ResetBoundingBox();
            }
            orign.Host.IsFireChangedEvent = isFireChangedEvent;
            //处理流行模式下的family传递问题，姑且通过一个OnPropertyChangedAfter事件做补偿
            string propertyName = e.PropertyName;
            // A single notification is then raised on the source with the original property name
            // and values.
            orign.Host.OnPropertyChangedAfter(propertyName, e.OldValue, e.NewValue);
            //记录
            IsChange = true;
        }
        #region 初始化
        /// <summary>
        /// Markings must be cloned before copies are created, because InitCopyEleMarkings looks up
        /// those clones by the original marking id.
        /// </summary>
        public override void Init()
        {
            InitMarkings();
            // With events off on the set and on each copy, the batch insert raises no change
            // notifications. Each copy's events are switched back on in the second loop.
            IsFireChangedEvent = false;
            foreach (var sourceElement in Target.Container.Elements)
            {
                // This is the forward transform into view space. A source at (50,20) with a
                // (100,0) translation is shown at (150,20).
                var copyEle = sourceElement.Clone().ApplyMatrix(TargetMatrix);
                copyEle.Host = sourceElement;
                copyEle.Initilize(Target.Document);
                copyEle.IsFireChangedEvent = false;
                base.InsertElement(copyEle);
                copyEle.PropertyChangedAfter += CopyEle_PropertyChangedAfter;
                // This runs after Initilize, so the copy's Id is recorded in the marking instance
                // lists.
                InitCopyEleMarkings(copyEle);
            }
            IsFireChangedEvent = true;
            //手动离线批量插入（逻辑在线，UI离线）后的信号，当前仅更新3D族类型MaterialCache
            foreach (var element in Elements)
            {
                element.IsFireChangedEvent = true;
                element.OnBatchInsertAfter();
            }
            // The handler is attached only after the initial copies are in place, so they are not
            // inserted back into the container.
            ObjectChangedAfter += RefEditingObject_ObjectChangedAfter;
            // The restore point is taken after the set is built, so it captures the state before
            // any user edit.
            RecordRestorePoint = VportRt.docRt.Document.DocRecord.CreateRestorePoint("在位编辑初始化");
            this.AddFusionMarking += RefEditingObject_AddFusionMarking;
            this.AddOcclusionMarking += RefEditingObject_AddOcclusionMarking;
            RefreshMarking();
        }
        /// <summary>
        /// Each marking's instance ids are matched against the copies in the set. Every non-empty
        /// match is passed to its manager as a single group.
        /// </summary>
        public void RefreshMarking()
        {
            foreach (var fusion in FusionMarkings)
            {
                List<IComponentInstance> instances = Elements.Where(x => x is IComponentInstance && fusion.FusionInstances.Contains(x.Id)).Cast<IComponentInstance>().ToList();
                if (instances.Count > 0)
                {
                    List<List<IComponentInstance>> list = new List<List<IComponentInstance>> { instances };
                    FusionMarkingManager.ExecFusion(list);
                }
            }
            foreach (var occlusion in OcclusionMarkings)
            {
                List<IComponentInstance> instances = Elements.Where(x => x is IComponentInstance && occlusion.OcclusionInstances.Contains(x.Id)).Cast<IComponentInstance>().ToList();
                if (instances.Count > 0)
                {
                    List<List<IComponentInstance>> list = new List<List<IComponentInstance>> { instances };
                    OcclusionMarkingManager.ExecFusion(list);
                }
            }
        }
        /// <summary>
        /// The marking is cloned into the local collection, with Host holding the original's Id,
        /// the same way InitMarkings does it.
        /// </summary>
        private LcOcclusionMarking RefEditingObject_AddOcclusionMarking(LcOcclusionMarking lcOcclusionMarking)
        {
            LcOcclusionMarking occlusionMarking = lcOcclusionMarking.Clone() as LcOcclusionMarking;
            occlusionMarking.Initilize(Document);
            occlusionMarking.Host = lcOcclusionMarking.Id;
            OcclusionMarkings.Add(occlusionMarking);
            return occlusionMarking;
        }
        private LcFusionMarking RefEditingObject_AddFusionMarking(LcFusionMarking lcFusionMarking)
        {
            LcFusionMarking fusionMarking = lcFusionMarking.Clone() as LcFusionMarking;
            fusionMarking.Initilize(Document);
            fusionMarking.Host= lcFusionMarking.Id;
            FusionMarkings.Add(fusionMarking);
            return fusionMarking;
        }
        /// <summary>
        /// The container's marking collections are replaced wholesale by clones whose instance
        /// lists start empty. Those lists held container element ids; InitCopyEleMarkings refills
        /// them with the ids of the copies.
        /// </summary>
        public void InitMarkings()
        {
            OcclusionMarkingCollection lcOcclusionMarkings = Target.Container.OcclusionMarkings;
            FusionMarkingCollection lcFusionMarkings = Target.Container.FusionMarkings;
            OcclusionMarkingCollection occlusionMarkings = new OcclusionMarkingCollection();
            FusionMarkingCollection fusionMarkings = new FusionMarkingCollection();
            for (int i = 0; i < lcOcclusionMarkings.Count; i++)
            {
                LcOcclusionMarking lcOcclusionMarking = (lcOcclusionMarkings.LcItemAt(i) as LcOcclusionMarking).Clone() as LcOcclusionMarking;
                lcOcclusionMarking.Initilize(Document);
                lcOcclusionMarking.Host = (lcOcclusionMarkings.LcItemAt(i) as LcOcclusionMarking).Id;
                lcOcclusionMarking.OcclusionInstances.Clear();
                occlusionMarkings.Add(lcOcclusionMarking);
            }
            for (int i = 0; i < lcFusionMarkings.Count; i++)
            {
                LcFusionMarking lcFusionMarking = (lcFusionMarkings.LcItemAt(i) as LcFusionMarking).Clone() as LcFusionMarking;
                lcFusionMarking.Initilize(Document);
                lcFusionMarking.Host = (lcFusionMarkings.LcItemAt(i) as LcFusionMarking).Id;
                lcFusionMarking.FusionInstances.Clear();
                fusionMarkings.Add(lcFusionMarking);
            }
            FusionMarkings = fusionMarkings;
            OcclusionMarkings = occlusionMarkings;
        }

        /// <summary>
        /// Each marking id on a component copy is rewritten to the local clone whose Host equals
        /// it, and the copy's Id is added to that clone. An id with no matching clone is left
        /// unchanged.
        /// </summary>
        public void InitCopyEleMarkings(LcElement copyEle)
        {
           
            if (copyEle is IComponentInstance component)
            {
                
                if (component.FusionMarkingIds?.Count > 0)
                {
                    for (int i = 0; i < component.FusionMarkingIds.Count; i++)
                    {
                        var oriId = component.FusionMarkingIds[i];
                        var fusionMarking = FusionMarkings.FirstOrDefault(x => x.Host == oriId);
                        if (fusionMarking != null)
                        {
                            component.FusionMarkingIds[i] = fusionMarking.Id;
                            fusionMarking.FusionInstances.Add(copyEle.Id);
                        }
                    }
                }
                if (component.OcclusionMarkingIds?.Count > 0)
                {
                    for (int i = 0; i < component.OcclusionMarkingIds.Count; i++)
                    {
                        var oriId = component.OcclusionMarkingIds[i];
                        var fusionMarking = OcclusionMarkings.FirstOrDefault(x => x.Host == oriId);
                        if (fusionMarking != null)
                        {
                            component.OcclusionMarkingIds[i] = fusionMarking.Id;
                            fusionMarking.OcclusionInstances.Add(copyEle.Id);
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// The reference itself is hidden while its copies are shown, and the model space is handed
        /// to the viewport as the inactive element set.
        /// </summary>
        public override void Active()
        {
            base.Active();
            Target.RtStatus = ElementStatus.RefEditingSelected;
            Target.DirtyType = DirtyType.UpdateRenderData;
            Target.Renderable = false;
            VportRt.DeactiveElementSet = Document.ModelSpace;
        }
        /// <summary>
        /// This reverses Active: the reference becomes renderable again and the inactive set is
        /// cleared.
        /// </summary>
        public override void Deactive()
        {
            Target.Renderable = true;
            Target.DirtyType = DirtyType.UpdateRenderData;
            base.Deactive();
            VportRt.DeactiveElementSet = null;
        }
        /// <summary>
        /// Handlers on the copies and on the set are detached, and the held references are
        /// released.
        /// </summary>
        public override void Dispose()
        {
            Initilize(null);
            foreach (var item in Elements)
            {
                item.PropertyChangedAfter -= CopyEle_PropertyChangedAfter;
            }
            ObjectChangedAfter -= RefEditingObject_ObjectChangedAfter;
            RefLinks = null;
            RefMatrixes = null;
            RecordRestorePoint = null;
        }
        /// <summary>
        /// Exit is always allowed, and no message is given.
        /// </summary>
        public override bool CheckExit(out string msg)
        {
            msg = null;
            return true;
        }

        //放弃元素变化
        public override void DiscardChange()
        {
            // Nothing is restored unless a handler or AddEdit has set IsChange.
            if (IsChange)
            {
                RecordRestorePoint?.Restore();
            }
        }
        //接受元素变化
        public override void AcceptChange()
        {
            // Only an external reference has its referenced document saved to its own file path.
            // Other container references are left as they are.
            if (IsChange)
            {
                //保存xref
                var xrefRef = this.Target as LcXrefRef;
                if (xrefRef!=null)
                {
                    SaveManager.Save(xrefRef.Xref.XrefDoc, xrefRef.Xref.XrefDoc.FilePath, true);
                }
            }
        }
        //新增元素
        public override void AddEdit(List<LcElement> elements)
        {
            // Events are off during the loop, so the copies inserted here are not mirrored into
            // the container a second time by the ObjectChangedAfter handler.
            IsFireChangedEvent = false;
            foreach (var sourceElement in elements)
            {
                //1. 激活视口返回激活元素集合，不必修改原生激活元素集合Container.RemoveLcElement(ele),而后新增修改再插入，而是采用删除添加方案
                VportRt.DeactiveElementSet.RemoveElement(sourceElement);
                // The element itself is moved into container space before it is inserted.
                sourceElement.ApplyMatrix(TargetMatrix.Clone().Invert());
                Target.Container.InsertElement(sourceElement);
                //插入反变换最终复制元素
                var copyEle = sourceElement.Clone().ApplyMatrix(TargetMatrix);
                copyEle.Host = sourceElement;
                copyEle.Initilize(Target.Document);
                base.InsertElement(copyEle);
                copyEle.PropertyChangedAfter += CopyEle_PropertyChangedAfter;
                InitCopyEleMarkings(copyEle);
            }
            IsFireChangedEvent = true;
            IsChange = true;
        }
        /// <summary>
        /// TargetMatrix is applied to each copy's source, the copy is removed from the set, and the
        /// source is put back into the outer inactive set.
        /// </summary>
        public override void RemoveEdit(List<LcElement> elements)
        {
            foreach (var element in elements)
            {
                LcElement original = element.Host.ApplyMatrix(TargetMatrix);
                base.RemoveElement(element);

                //2.1. 添加回激活视口
                VportRt.DeactiveElementSet.InsertElement(original);
            }
        }
        #endregion
    }
    /// <summary>
    /// A render object with a fixed Id of -10 that is never selected and renders by entity.
    /// </summary>
    class RefEditMask : IRenderObject
    {
        public long Id => -10;
        public Box2 BoundingBox { get; set; }
        public bool IsSelected => false;
        public RenderByBlockEnum ByBlockState => RenderByBlockEnum.ByEntity;
        public IRenderObject ContainerRef { get; set; }
        public RefEditMask()
        {

        }
    }
}
