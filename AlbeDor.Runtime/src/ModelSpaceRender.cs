/*
 * Keeps a three.js scene in step with a tree of model areas, sites, groups and nodes, and works
 * out which nodes are shown or grayed. Update walks the dirty flags down the tree, builds or
 * rebuilds render objects, and queues scene edits as add and remove items on a channel instead of
 * touching the scene. ApplyRenderChange then drains that channel, attaches or removes and disposes
 * the objects, and afterwards refreshes the render status of objects queued by Update. Call Update
 * before ApplyRenderChange, or new objects will not show. SetVisibles stores the filter lists;
 * RefreshVisibles and the add path in UpdateNode apply them.
 */
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;
using System;
using System.IO;
using ThreeJs4Net;
using AlbeDor.Core;
using AlbeDor.Core.Component;
using AlbeDor.Core.Elements;
using System.Threading.Channels;
using ThreeJs4Net.MassiveModeManager.Core;
using AlbeDor.Core.Filters;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// Base type for the queued scene edits, so that adds and removes pass through one channel in
    /// the order they were made.
    /// </summary>
    abstract class RenderChangeItem
    {

    }
    /// <summary>
    /// Asks ApplyRenderChange to add each object in chidren under parent.
    /// </summary>
    class RenderAddItem : RenderChangeItem
    {
        internal Object3D parent;
        /// <summary>
        /// Enumerated only when the item is applied, so whatever sequence is stored here is read at
        /// that point.
        /// </summary>
        internal IEnumerable<Object3D> chidren;
    }

    /// <summary>
    /// Asks ApplyRenderChange to detach and dispose each object in Objs; null entries and a null
    /// array are skipped.
    /// </summary>
    class RenderRemoveItem : RenderChangeItem
    {
        internal Object3D[] Objs;
    }

    class ModelSpaceRender:IDisposable
    {
        internal readonly DocumentRuntime docRt;

        /// <summary>
        /// Written to during Update and read only in ApplyRenderChange, so it is set up for a
        /// single reader.
        /// </summary>
        internal readonly Channel<RenderChangeItem> ChangeChanel = Channel.CreateUnbounded<RenderChangeItem>(
            new UnboundedChannelOptions
            {
                SingleReader = true,
                AllowSynchronousContinuations = true
            });

        /// <summary>
        /// Change items are reused: ApplyRenderChange returns each one to its pool once it has been
        /// applied.
        /// </summary>
        ObjectPool<RenderAddItem> AddChangeItemPool = new ObjectPool<RenderAddItem>(() => { return new RenderAddItem(); },null,100);
        ObjectPool<RenderRemoveItem> RemoveChangeItemPool = new ObjectPool<RenderRemoveItem>(() => { return new RenderRemoveItem(); },null, 100);

        /// <summary>
        /// Every material built in UpdateNode is given this same list instance as its clipping
        /// planes.
        /// </summary>
        internal readonly ListEx<Plane> ClipPlanes = new ListEx<Plane>();

        internal bool IsGrayShow;
        /// <summary>
        /// Starts empty, so by default a node is grayed only when its own IsSelfGrayShow is set.
        /// </summary>
        internal IEnumerable<string> GrayMajors = new ListEx<string>();
        /// <summary>
        /// For each filter list, null means no restriction; SetNodeVisible shows how an empty but
        /// non-null list behaves for each one.
        /// </summary>
        internal IEnumerable<string> VisibleLevelNames;
        internal IEnumerable<string> VisibleMajorNames;
        internal IEnumerable<string> VisibleFilePaths;
        internal IEnumerable<LcElement> HideEleIds;
        internal IEnumerable<LcElement> VisibleEleIds;
        internal IEnumerable<string> VisibleCategoryNames;
        internal IEnumerable<string> VisibleMaterial2ds;
        internal IEnumerable<string> VisibleMaterial3ds;
        internal Dictionary<string, IEnumerable<string>> CustomFilterValues = new Dictionary<string, IEnumerable<string>>();

        internal readonly Scene ModelScene;

        internal readonly ModelSpace ModelSpace;
        internal readonly ModelSite FreeSite;
        internal readonly ModelGroup FreeGroup;

        internal IDocumentEditor ModelRt;
        /// <summary>
        /// Model objects whose visible or gray state changed in Update; ApplyRenderChange calls
        /// UpdateRenderStatus on each one.
        /// </summary>
        Channel<ModelObject> StatusChangeobjs = Channel.CreateUnbounded<ModelObject>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true
        });

        ModelOptions _modelOptions;

        /// <summary>
        /// Translucent gray physical material with opacity 0.3.
        /// </summary>
        Material gryMat = new MeshPhysicalMaterial { color = new Color(0xAAAAAA, -1, -1, 1), opacity = 0.3, transparent = true };
        System.Collections.Concurrent.ConcurrentDictionary<long, Material> matBackUp = new System.Collections.Concurrent.ConcurrentDictionary<long, Material>();
        /// <summary>
        /// Builds an empty scene and a tree with one area holding one site, FreeSite, whose only
        /// group is a ModelFreeGroup.
        /// </summary>
        internal ModelSpaceRender(DocumentRuntime docRt)
        {
            this.docRt = docRt;
            ModelScene = new Scene();

            ModelSpace = new ModelSpace { RenderObj = ModelScene };
            FreeGroup = new ModelFreeGroup();
            FreeSite = new ModelSite().AddGroups(FreeGroup);
            ModelSpace.AddAreas(new ModelArea().AddSites(FreeSite));
        }

        private void WriteAddChange(Object3D parent, IEnumerable<Object3D> chidren)
        {
            // The item comes from the pool, and the loop spins until the channel accepts it.
            var item = AddChangeItemPool.Get();
            item.parent = parent;
            item.chidren = chidren;
            while (!ChangeChanel.Writer.TryWrite(item));
        }


        private void WriteRemoveChange(params Object3D[] objs)
        {
            // The objs array is kept by reference until ApplyRenderChange disposes its objects.
            var removeItem = RemoveChangeItemPool.Get();
            removeItem.Objs = objs;
            while (!ChangeChanel.Writer.TryWrite(removeItem));
        }

        /// <summary>
        /// 构建渲染对象树
        /// </summary>
        /// <returns></returns>
        internal bool Update(ModelOptions modelOptions)
        {
            // Returns true if any dirty pass ran or any object changed status, so the caller knows
            // the scene needs ApplyRenderChange.
            bool hasChange = false;

            // When the options differ by the != operator, a clone is stored and given to every
            // node; nodes marked Change whose component is a DirectComponent also have their cache
            // reset.
            if (modelOptions != _modelOptions)
            {
                _modelOptions = modelOptions.Clone();
                ModelSpace.Traverse(mo =>
                {
                    if (mo is ModelNode node)
                    {
                        node.ModelOptions = _modelOptions;
                        var comIns = node.Component;
                        if (comIns != null && node.DirtyType == DirtyType.Change)
                            if (comIns is DirectComponent directComIns)
                                directComIns.ResetCache();
                    }
                });
            }

            // The space flag is cleared before the areas are walked, so if work inside the pass
            // marks the space dirty again, the loop runs another pass.
            while (ModelSpace.DirtyType != DirtyType.None)
            {
                ModelSpace.DirtyType = DirtyType.None;
                foreach (var area in ModelSpace.Areas)
                {
                    if (area.DirtyType != DirtyType.None)
                    {
                        // A deleted area only queues removal of its group and keeps its Delete
                        // flag.
                        if (area.DirtyType == DirtyType.Delete)
                        {
                            WriteRemoveChange(area.RenderObj as Group);
                            continue;
                        }
                        if (area.DirtyType == DirtyType.Add)
                        {
                            Group grp = new Group
                            {
                                name = area.Name,
                            };
                            area.RenderObj = grp;
                            // The new group is queued under the scene but is used straight away as
                            // area.RenderObj, so the transform work below writes to it before it
                            // is attached.
                            WriteAddChange(ModelScene, grp.ToEnumerable());
                        }
                        area.Transform.Update();
                        area.ResetWorldMatrix();
                        UpdateArea(area);
                        area.ResetBBox();
                        area.DirtyType = DirtyType.None;
                    }
                }
                ModelSpace.ResetBBox();
                hasChange = true;
            }

            // Objects whose visibility or gray state changed are queued so the render properties
            // are refreshed in ApplyRenderChange.
            ModelSpace.Traverse(mo =>
            {
                if (mo.StatusChanged)
                {
                    //确定mo在RenderObj上的visible和grayshow已是总状态要求状态
                    if (!(mo is ModelNode)) //Node直接控制piable和grayshow
                    {
                        // For a non-node whose Visible no longer matches its render object, every
                        // object reached by mo.Traverse is marked changed, so its children get
                        // refreshed as well.
                        if (mo.Visible != (mo.RenderObj as Object3D)?.visible)
                            mo.Traverse(c => c.StatusChanged = true);//设置子节点要刷新
                    }
                    mo.StatusChanged = false;
                    while (!StatusChangeobjs.Writer.TryWrite(mo)) ;//向queue写入，等待渲染时刷新渲染属性
                    hasChange = true;
                }
            }, true);

            return hasChange;
        }


        /// <summary>
        /// 更新模型动作
        /// </summary>
        private void UpdateArea(ModelArea area)
        {
            // Copies the area transform onto its group before the sites are walked.
            UpdateGrpTransform(area);

            foreach (var site in area.Sites)
            {
                // Only dirty sites are handled; a deleted site queues removal of its group.
                if (site.DirtyType != DirtyType.None)
                {
                    if (site.DirtyType == DirtyType.Delete)
                    {
                        WriteRemoveChange(site.RenderObj as Group);
                    }
                    else
                    {
                        if (site.DirtyType == DirtyType.Add)
                        {
                            Group grp = new Group
                            {
                                name = site.Name,
                            };
                            Group parent = area.RenderObj as Group;
                            WriteAddChange(parent, new Group[] { grp });
                            site.RenderObj = grp;
                        }
                        site.Transform.Update();
                        site.ResetWorldMatrix();
                        UpdateSite(site);
                        site.ResetBBox();
                        site.DirtyType = DirtyType.None;
                    }

                }
            }

            // Runs after every site is handled.
            area.ClearErasedChildren();
        }




        /// <summary>
        /// 更新模型块
        /// </summary>
        private void UpdateSite(ModelSite site)
        {
            UpdateGrpTransform(site);

            // Unlike nested groups, each group of a site is updated and walked on every pass,
            // whatever its dirty flag, unless it is deleted.
            foreach (var grp in site.Groups)
            {
                if (grp.DirtyType == DirtyType.Delete)
                {
                    WriteRemoveChange(grp.RenderObj as Group);
                }
                else
                {
                    if (grp.DirtyType == DirtyType.Add)
                    {
                        Group grpobj = new Group
                        {
                            name = grp.Name,
                        };
                        Group parent = site.RenderObj as Group;
                        WriteAddChange(parent, new Group[] { grpobj });
                        grp.RenderObj = grpobj;

                        //新增标高，需要更新其可见性
                        if (grp is ModelLevel lvl)
                            SetLevelVisible(lvl);
                    }
                    grp.Transform.Update();
                    grp.ResetBBox();
                    UpdateGroup(grp);
                    grp.ResetBBox();
                    grp.DirtyType = DirtyType.None;
                }
            }

            site.ClearErasedChildren();
        }



        /// <summary>
        /// 更新模型组
        /// </summary>
        private void UpdateGroup(ModelGroup grp)
        {
            UpdateGrpTransform(grp);

            foreach (var childGrp in grp.Groups)
            {
                // A clean child group only has its world matrix refreshed and is not walked
                // further.
                if (childGrp.DirtyType == DirtyType.None)
                    childGrp.ResetWorldMatrix();
                else if (childGrp.DirtyType == DirtyType.Delete)
                {
                    WriteRemoveChange(childGrp.RenderObj as Group);
                    continue;
                }
                else
                {
                    // A group with no render object is also given a new Group, so a Change group
                    // that never had one still gets attached.
                    if (childGrp.DirtyType == DirtyType.Add || childGrp.RenderObj == null)
                    {
                        Group grpobj = new Group
                        {
                            name = childGrp.Name,
                            matrixWorldNeedsUpdate = true
                        };
                        Group parent = grp.RenderObj as Group;
                        WriteAddChange(parent, new Group[] { grpobj });
                        childGrp.RenderObj = grpobj;
                    }
                    childGrp.Transform.Update();
                    childGrp.ResetWorldMatrix();
                    UpdateGroup(childGrp);
                    childGrp.ResetBBox();
                    childGrp.DirtyType = DirtyType.None;
                }
            }

            foreach (var node in grp.Nodes)
            {
                // The flag is read and cleared before the work, so a node that throws in
                // UpdateNode is not retried on the next pass.
                var dirty = node.DirtyType;
                node.DirtyType = DirtyType.None;
                if (dirty == DirtyType.None)
                    node.ResetWorldMatrix();
                else if (dirty == DirtyType.Delete)
                {
                    var oldChildren = node.RenderObj as Object3D[];
                    if (oldChildren != null)
                        WriteRemoveChange(oldChildren);
                    // A deleted node keeps its Delete flag after this pass; only its render
                    // objects are queued for removal.
                    node.DirtyType = dirty;
                    continue;
                }
                else
                {
                    // The node is raised to its level's elevation, or 0 with no building context,
                    // before its matrix is rebuilt. For example, a level at 3000 gives Position.Z
                    // = 3000.
                    double elevation = node.BuildingContext?.GetLevelData(node).Elevation ?? 0;
                    node.Transform.Position.Z = elevation;
                    node.Transform.Update();
                    node.ResetWorldMatrix();
                    try
                    {
                        UpdateNode(node);
                    }
                    catch (Exception exp)
                    {
                        // The error is shown and the loop goes on with the next node; snap objects
                        // and the bounding box are still reset in finally.
                        AppRuntime.UISystem.ShowException(exp);
                    }
                    finally
                    {
                        node.ResetSnapObjects();
                        node.ResetBBox();
                    }
                }
            }
            grp.ClearErasedChildren();
        }

        private void UpdateNode(ModelNode node)
        {
            LcElement docObj = node.Element3d as LcElement;
            // Falls back to the document's default 3D action when the element has none.
            var action = node.Element3d.Rt3DAction as IElement3dAction;
            if (action == null)
                action = LcDocument.Com3dActionDefault as IElement3dAction;
            action.SetDocRt(docRt);
            var objs = action.RenderNode(node);

            // The previous render objects are queued for removal before the new ones are queued
            // for adding, and ApplyRenderChange applies them in that order.
            var oldChildren = node.RenderObj as Object3D[];
            if (oldChildren != null)
                WriteRemoveChange(oldChildren);

            //应用动态裁剪
            foreach (var item in objs ?? Array.Empty<Object3D>())
            {
                // Each material gets the shared ClipPlanes list, so the dynamic clipping applies
                // to this node.
                if (item is IMaterialObject mobj)
                {
                    var mats = mobj.getMaterials();
                    for (int i = 0; i < mats.Length; i++)
                    {
                        mats[i].clippingPlanes = ClipPlanes;
                    }
                }

                //为DocObject，尤其是为ItemSelect使用ray.intersectObjects，获得第一个ray相交物体。
                //由于DocObject目前为Node的BaseObj，objs里的绘图元素是无法获得DocObject
                //因此只能将node数据附加到objs的所有对象userData属性里。
                item.applyMatrix4(node.Transform.Matrix);
                // The node transform is baked into each object, and the node is stored in ext so
                // that a ray hit can lead back to it.
                item.ext["Node"] = node;
            }

            node.RenderObj = objs;
            // The objects go under the render group of the node's parent, which has to exist
            // already.
            Group parentGrp = node.Parent.RenderObj as Group;
            WriteAddChange(parentGrp, objs);
            // Runs the visibility filters on the new node, then copies the element's selection
            // state and sets HashCode to -1 before the status update.
            SetNodeVisible(node);
            node.IsSelected = docObj.IsSelected;
            node.HashCode = -1;
            node.UpdateRenderStatus();

            // Lets the element react after its node has been rendered.
            if (docObj is IElement3d elemnt3d)
                elemnt3d.OnNodeRenderAfter(node);
        }


        /// <summary>
        /// Precondition: RenderObj must be a Group. The position, rotation and scale are copied and
        /// the local matrix rebuilt only when one of them differs from the transform.
        /// </summary>
        private void UpdateGrpTransform(ModelObject modelObj)
        {
            var grp = modelObj.RenderObj as Group;
            if (!grp.position.Equals(modelObj.Transform.Position) ||
                !grp.rotation.Equals(modelObj.Transform.Euler) ||
                !grp.scale.Equals(modelObj.Transform.Scales))
            {
                grp.position.Copy(modelObj.Transform.Position);
                grp.rotation.Copy(modelObj.Transform.Euler);
                grp.scale.Copy(modelObj.Transform.Scales);
                grp.updateMatrix();
            }
        }


        /// <summary>
        /// Drains the edit channel in queue order, so a removal and an addition queued for the same
        /// node in UpdateNode run in that order.
        /// </summary>
        internal void ApplyRenderChange()
        {
            while (ChangeChanel.Reader.TryRead(out RenderChangeItem item))
            {
                if (item is RenderAddItem addItem)
                {
                    foreach (var child in addItem.chidren)
                        addItem.parent.Add(child);
                    AddChangeItemPool.Return(addItem);
                }
                else if (item is RenderRemoveItem removeItem)
                {
                    // Removed objects are detached and disposed, and null entries are skipped.
                    if (removeItem.Objs != null)
                    {
                        for (int i = 0; i < removeItem.Objs.Length; i++)
                        {
                            var obj = removeItem.Objs[i];
                            obj?.RemoveFromParent();
                            obj?.Dispose();
                        }
                    }
                    RemoveChangeItemPool.Return(removeItem);
                }
            }

            // Status refreshes run after the structural edits of the same drain.
            while (StatusChangeobjs.Reader.TryRead(out ModelObject mo))
                mo.UpdateRenderStatus();
        }
        /// <summary>
        /// Walks up from obj itself through the parents and returns the first ModelBuilding found,
        /// or null if there is none.
        /// </summary>
        private ModelBuilding GetBuilding(ModelObject obj)
        {
            while (obj != null)
            {
                if (obj is ModelBuilding)
                    return obj as ModelBuilding;
                obj = obj.Parent;
            }
            return null;
        }

        /// <summary>
        /// Only stores the filters; nothing is re-evaluated until RefreshVisibles or a node update.
        /// A null customFilterValues becomes an empty dictionary. VisibleFilePaths is not set here.
        /// </summary>
        internal void SetVisibles(IEnumerable<string> lvlNames,
                IEnumerable<string> majorNames,
                IEnumerable<LcElement> hideEles,
                IEnumerable<LcElement> visibleEles,
                IEnumerable<string> categoriyNames,
                IEnumerable<string> material2ds,
                IEnumerable<string> material3ds,
                Dictionary<string, IEnumerable<string>> customFilterValues = null)
        {
            this.VisibleLevelNames = lvlNames;
            this.VisibleMajorNames = majorNames;
            this.HideEleIds = hideEles;
            this.VisibleEleIds = visibleEles;
            this.VisibleCategoryNames = categoriyNames;
            this.VisibleMaterial2ds = material2ds;
            this.VisibleMaterial3ds = material3ds;
            this.CustomFilterValues = customFilterValues ?? new Dictionary<string, IEnumerable<string>>();
        }

        internal void RefreshVisibles()
        {
            // Only the first area is walked; the constructor always adds one, so it exists.
            foreach (var site in ModelSpace.Areas.FirstOrDefault().Sites)
            {
                // In a building, level groups first get their level flag from VisibleLevelNames,
                // and then every group's nodes are filtered.
                if (site is ModelBuilding building)
                {
                    foreach (var grp in building.Groups)
                    {
                        if (grp is ModelLevel level)
                            SetLevelVisible(level);

                        SetNodeVisible(grp);
                    }
                    continue;
                }

                foreach (var grp in site.Groups)
                {
                    SetNodeVisible(grp);
                }
            }
        }


        /// <summary>
        /// Applies the node filters to every node of the group and, by recursion, of all nested
        /// groups.
        /// </summary>
        private void SetNodeVisible(ModelGroup mg)
        {
            foreach (var node in mg.Nodes)
            {
                SetNodeVisible(node);
            }

            foreach (var grp in mg.Groups)
            {
                SetNodeVisible(grp);
            }
        }

        private void SetLevelVisible(ModelLevel lvl)
        {
            var grp = lvl.RenderObj as Group;
            // With no level list every level is visible; otherwise the name must match exactly.
            var b = VisibleLevelNames?.Any(l => l == lvl.Name) ?? true;
            lvl.Visible = b;
        }

        private void SetNodeVisible(ModelNode node)
        {
            // Nodes without a document object are left unchanged, including their gray state.
            if (node.DocObj != null)
            {
                LcElement ele = node.DocObj as LcElement;

                bool visable = true;

                // The checks run in order, and the first one that fails jumps to __Final, so the
                // later ones are skipped. For example, with VisibleEleIds = {A} and HideEleIds =
                // {A}, element A passes the first check and is hidden by the second.
                if (VisibleEleIds != null && VisibleEleIds.Any())
                {
                    visable = VisibleEleIds.Contains(ele);
                    if (!visable)
                        goto __Final;
                }

                if (HideEleIds != null && HideEleIds.Any())
                {
                    visable = !HideEleIds.Contains(ele);
                    if (!visable)
                        goto __Final;
                }

                // Both sides are turned into full paths and compared ignoring case, so a relative
                // path and its absolute form can match.
                if (VisibleFilePaths != null && VisibleFilePaths.Any())
                {
                    string filePath = NormalizeFilePath(ele?.Document?.FilePath);
                    visable = VisibleFilePaths.Any(item => string.Equals(NormalizeFilePath(item), filePath, StringComparison.OrdinalIgnoreCase));
                    if (!visable)
                        goto __Final;
                }

                // A non-null category list with no "未知" entry restricts categories; an empty one
                // hides everything. Including "未知" turns the check off.
                if (VisibleCategoryNames != null)
                {
                    if (VisibleCategoryNames.Where(c => c == "未知").Count() == 0)//备案条件里如果包含"未知"，则全部可见
                    {
                        // An element with no type display name is treated as category "未知".
                        string eleCategory = ele?.Type?.DispalyName ?? "未知";//元素分类
                        visable = VisibleCategoryNames.Contains(eleCategory);

                        // A node also passes when its parent LcGroup's category is listed. For
                        // example, with {"Wall"}, a "Door" element inside a "Wall" group stays
                        // visible.
                        if (node.Parent is ModelLcGroup lcGroup)
                        {
                            var grpCategory = lcGroup.LcGroup.Type.DispalyName;//分组元素分类
                            visable = visable || VisibleCategoryNames.Contains(grpCategory);
                        }

                        if (!visable)
                            goto __Final;
                    }
                }

                // The major and material checks apply only to nodes that have a component.
                if (node.Component != null)
                {
                    if (VisibleMajorNames != null)
                    {
                        // With a non-null list, the component's Major must be in it; an empty list
                        // hides every component node.
                        string nodeMajor = node.Component.Major;//备案条件里的专业
                        visable = VisibleMajorNames.Contains(nodeMajor);

                        if (!visable)
                            goto __Final;
                    }

                    if (VisibleMaterial2ds != null)
                    {
                        // The 2D material filter applies only when the list holds some value other
                        // than "默认".
                        if (VisibleMaterial2ds.Where(v => v != "默认").Count() > 0)
                        {
                            // Starts from the component's SolidMaterial2ds, or from a single
                            // ("默认","默认") entry, and adds the 2D material uuid of every solid
                            // whose uuid is not yet listed.
                            LcSolidMaterials mat2ds = node.Component.SolidMaterial2ds;
                            if (mat2ds == null)
                            {
                                mat2ds = new LcSolidMaterials();
                                mat2ds.Add(("默认", "默认"));
                            }

                            var solidNames = node.Component.GetSolidNames();

                            var ins = node.Component;
                            foreach (var item in solidNames)
                            {
                                var mat = ins.GetComMaterial2d(item);
                                if (!mat2ds.Any(n => n.materialId == mat.Uuid))
                                    mat2ds.Add((item, mat.Uuid));
                            }

                            // One matching material id is enough to keep the node visible.
                            visable = mat2ds.Any(m2d => VisibleMaterial2ds.Contains(m2d.materialId));
                            if (!visable)
                                goto __Final;
                        }
                    }

                    if (VisibleMaterial3ds != null)
                    {
                        if (VisibleMaterial3ds.Where(v => v != "默认").Count() > 0)
                        {
                            // Same as the 2D check, but it starts from a clone of SolidMaterial3ds
                            // and reads each uuid from MaterialInfo.
                            var mat3ds = node.Component.SolidMaterial3ds?.Clone();
                            if (mat3ds == null)
                            {
                                mat3ds = new LcList<(string solidName, string materialId)>();
                                mat3ds.Add(("默认", "默认"));
                            }

                            var solidNames = node.Component.GetSolidNames();
                            var insRef = node.Component;
                            foreach (var item in solidNames)
                            {
                                var mat = insRef.GetComMaterial3d(item);
                                if (!mat3ds.Any(n => n.materialId == mat.MaterialInfo.Uuid))
                                    mat3ds.Add((item, mat.MaterialInfo.Uuid));
                            }
                            visable = mat3ds.Any(m3d => VisibleMaterial3ds.Contains(m3d.materialId));
                            if (!visable)
                                goto __Final;
                        }
                    }
                }

                if (visable)
                {
                    // Custom filters are consulted only for nodes that passed every other check.
                    if (CustomFilterValues?.Count > 0)
                    {
                        visable = EvaluateCustomFilters(node, ele);
                    }
                }

            __Final:

                node.Visible = visable;
                // Graying is set even for hidden nodes and is keyed on the definition's Major, not
                // the component's Major used above.
                node.IsGrayShow = GrayMajors?.Contains(node.Component?.Definition?.Major) == true || node.IsSelfGrayShow;


            }
        }

        /// <summary>
        /// Null or blank paths become an empty string; a path GetFullPath rejects is returned
        /// unchanged so the comparison can still run.
        /// </summary>
        private static string NormalizeFilePath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return string.Empty;

            try
            {
                return Path.GetFullPath(filePath);
            }
            catch
            {
                return filePath;
            }
        }

        /// <summary>
        /// 使用自定义过滤条件评估元素是否可见
        /// </summary>
        private bool EvaluateCustomFilters(ModelNode node, LcElement ele)
        {
            // Every registered column with at least one selected value must pass, so the first
            // failure hides the node.
            foreach (var kvp in CustomFilterValues)
            {
                string columnName = kvp.Key;
                var filterValues = kvp.Value;

                // Columns with no selected values are skipped, and columns with no registered
                // filter are ignored.
                if (filterValues == null || !filterValues.Any())
                    continue;

                // 获取过滤条件处理器
                var regionFilter = FilterRegistry.GetFilterCondition(columnName);
                if (regionFilter != null)
                {
                    // 调用区域过滤器的评估方法
                    if (!regionFilter.Evaluate(ele))
                    {
                        return false; // 不满足过滤条件，元素应被隐藏
                    }
                }
            }

            return true; // 所有过滤条件都满足
        }

        public void Dispose()
        {
            // Detaches and disposes the scene, then completes the edit channel writer and clears
            // both pools.
            ModelScene.RemoveFromParent();
            ModelScene.Dispose();
            ChangeChanel.Writer.Complete();
            AddChangeItemPool.Clear();
            RemoveChangeItemPool.Clear();
        }
    }
}
