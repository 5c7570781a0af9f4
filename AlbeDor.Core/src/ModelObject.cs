/*
 * Forms the base of the model tree. Each node has a Parent, a local Transform and derived
 * Children, plus a lazily cached world matrix and three cached bounding boxes. Setting DirtyType
 * passes a Change mark and box invalidation up through the ancestors, so a change reaches the
 * root. Boxes are built bottom-up: ObjBBox unions the children's ObjBBox and applies the node's
 * own transform, LocalBBox undoes that transform, and WorldBBox applies the world matrix. The rest
 * covers traversal, ray picking sorted by distance, upward lookups of the containing level, site
 * or building, and id-path search down the tree.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Core
{
    public abstract partial class ModelObject
    {
        /// <summary>
        /// Starts at None, so a new node reports neither change nor deletion until a DirtyType is
        /// assigned.
        /// </summary>
        private DirtyType dirtyType = DirtyType.None;
        private NodeStatus _status = NodeStatus.Visible;
        /// <summary>
        /// Starts true, so a new node reports StatusChanged before its first render update.
        /// </summary>
        protected bool _statusChanged = true;
        /// <summary>
        /// Null means stale; the WorldMatrix getter recomputes and caches it.
        /// </summary>
        private Matrix4 _worldMat4;
        /// <summary>
        /// Each of these three box caches is null when stale and is rebuilt by its getter.
        /// </summary>
        private Box3 localBBox;
        private Box3 objBBox;
        private Box3 worldBBox;

        /// <summary>
        /// 自身灰度显示控制标记
        /// </summary>
        public bool IsSelfGrayShow = false;
        /// <summary>
        /// 获得所有子节点
        /// </summary>
        public abstract IEnumerable<ModelObject> Children { get; }
        /// <summary>
        /// 变换矩阵
        /// </summary>
        public Transform3d Transform { get; protected set; } = new Transform3d();
        /// <summary>
        /// 父对象（内存指针，不直接序列化）
        /// </summary>
        public ModelObject Parent { get; internal set; }
        /// <summary>
        /// 脏标记
        /// </summary>
        public virtual DirtyType DirtyType 
        { 
            get 
            {
                return dirtyType; 
            }
            set 
            {
                // Assigning None to a dirty node clears the mark without notifying ancestors.
                if (dirtyType != value)
                {
                    dirtyType = value;

                    if (dirtyType != DirtyType.None)
                    {
                        MarkParentChainDirty();
                    }
                }
                else if (value == DirtyType.Change)
                {
                    // 自己状态是change时，总是标记下父链，如果父链已经是delete，则自己删除已经传递出去了，自已就不用再知会父链了
                    MarkParentChainDirty();
                }

                // A mark other than None or Delete, such as Add or Change, drops this node's
                // cached boxes. Ancestors' boxes are reset only when the chain was marked above.
                switch (value)
                {
                    // 如果是这两个状态，不用重新计算BoundingBox
                    case DirtyType.None:
                    case DirtyType.Delete:
                        break;
                    default:
                        ResetBBox();
                        break;
                }
            } 
        }
        /// <summary>
        /// 标记脏链
        /// </summary>
        private void MarkParentChainDirty()
        {
            // Walks every ancestor up to the root rather than stopping at the first dirty one. It
            // writes the private field directly, so the ancestors' setters don't run and walk the
            // chain again.
            ModelObject ancestor = Parent;
            while (ancestor != null)
            {
                if (ancestor.dirtyType == DirtyType.None)
                {
                    // 通知父对象：子已经发生变化
                    ancestor.dirtyType = DirtyType.Change;
                }

                // An ancestor marked Delete keeps its mark and its cached boxes. Any other
                // ancestor, including one already marked Add or Change, has its boxes reset.
                if (ancestor.dirtyType != DirtyType.Delete)
                {
                    // 重新计算bbox
                    ancestor.ResetBBox();
                }

                ancestor = ancestor.Parent;
            }
        }
        /// <summary>
        /// 已经删除
        /// </summary>
        public bool Erased { get { return dirtyType == DirtyType.Delete; } }
        /// <summary>
        /// 显示隐藏状态
        /// </summary>
        public NodeStatus Status 
        { 
            get
            {
                return _status;
            }
            set
            {
                // StatusChanged is raised only on an actual change; assigning the same flags again
                // leaves it as it is.
                if (_status != value)
                {
                    _status = value;
                    _statusChanged = true;
                }
            }
        }

        /// <summary>
        /// 显示
        /// </summary>
        public bool Visible
        {
            get
            {
                // Checks only this node's own bit, so a hidden parent does not make this return
                // false.
                return Status.HasFlag(NodeStatus.Visible);
            }
            set
            {
                if (value)
                {
                    // Goes through Status so that the change flag is raised.
                    Status |= NodeStatus.Visible;
                }
                else
                {
                    Status &= ~NodeStatus.Visible;
                }
            }
        }

        /// <summary>
        /// 选中
        /// </summary>
        public bool IsSelected
        {
            get
            {
                // Returns true if this node or any ancestor has the Selected bit. With a selected
                // parent and an unselected child, the child's getter returns true even though its
                // own bit is clear. The setter changes only this node's bit.
                var mode = this;
                bool ret;

                // 向父节点追溯选中状态
                do
                {
                    ret = mode.Status.HasFlag(NodeStatus.Selected);
                    mode = mode.Parent;
                } while (ret == false && mode != null);

                return ret;
            }
            set
            {
                if (value)
                {
                    Status |= NodeStatus.Selected;
                }
                else
                {
                    Status &= ~NodeStatus.Selected;
                }
            }
        }

        /// <summary>
        /// 灰度显示
        /// </summary>
        public bool IsGrayShow
        {
            get
            {
                var mode = this;
                bool ret;

                // Uses the same upward walk as IsSelected, here for the GrayShow bit.
                do
                {
                    ret = mode.Status.HasFlag(NodeStatus.GrayShow);
                    mode = mode.Parent;
                } while (ret == false && mode != null);

                return ret;
            }
            set
            {
                if (value)
                {
                    Status |= NodeStatus.GrayShow;
                }
                else
                {
                    Status &= ~NodeStatus.GrayShow;
                }
            }
        }

        /// <summary>
        /// 显示状态改变
        /// </summary>
        public bool StatusChanged
        {
            get
            {
                return _statusChanged;
            }
            set
            {
                _statusChanged = value;
            }
        }

        /// <summary>
        /// 更新显示状态
        /// </summary>
        public virtual void UpdateRenderStatus()
        {
            // Only an Object3D render object is updated; any other render object, or null, is left
            // unchanged.
            if(RenderObj is Object3D obj3D)
            {
                obj3D.visible = Visible;
            }
        }
        /// <summary>
        /// 业务ID
        /// </summary>
        public string Uuid { get; set; }
        /// <summary>
        /// 业务名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 世界变换矩阵
        /// </summary>
        public Matrix4 WorldMatrix
        {
            get
            {
                // The DirtyType setter and ResetBBox do not clear this cache; after this node's or
                // an ancestor's transform changes, only ResetWorldMatrix makes it recompute.
                var ret = _worldMat4;
                if (ret == null)
                {
                    ret = ComputeWorldMatrix();
                    _worldMat4 = ret;
                }
                return ret;
            }
        }
        /// <summary>
        /// 局部包围盒（世界包围盒应用世界矩阵的逆矩阵得到）
        /// </summary>
        public Box3 LocalBBox
        {
            get
            {
                var ret = localBBox;

                if (ret == null)
                {
                    // _m1 is a scratch matrix from the thread context. Copying Transform.Matrix
                    // into it before Invert keeps the node's own transform from being inverted in
                    // place.
                    var tempM = ThreadContext.GetCurrThreadContext().Matrix4Ctx._m1;
                    
                    // ObjBBox already includes this node's transform, so applying the inverse puts
                    // the box back in the node's own frame.
                    ret = new Box3().Copy(ObjBBox)
                        .ApplyMatrix4(tempM.Copy(Transform.Matrix).Invert());

                    localBBox = ret;
                }
                return ret;
            }
        }
        /// <summary>
        /// 对象包围盒
        /// </summary>
        public Box3 ObjBBox
        {
            get
            {
                var ret = objBBox;
                if (ret == null)
                {
                    ret = new Box3();
                    // ComputeBoundingBox fills the new box in place. The box stays cached until
                    // ResetBBox clears it, directly or through a DirtyType change.
                    ComputeBoundingBox(ret);

                    objBBox = ret;
                }
                return ret;
            }
        }
        /// <summary>
        /// 世界包围盒
        /// </summary>
        public Box3 WorldBBox
        {
            get
            {
                var ret = worldBBox;
                if(ret == null)
                {
                    // Example: a node translated by (10,0,0) under an identity root, with children
                    // spanning 0..1 on x, gives ObjBBox 10..11, LocalBBox 0..1 and WorldBBox
                    // 10..11.
                    var localBBox = LocalBBox;
                    ret = new Box3().Copy(localBBox).ApplyMatrix4(WorldMatrix);
                    worldBBox = ret;
                }
                return ret;
            }
        }

        /// <summary>
        /// 关联的数据对象（可为空）
        /// </summary>
        public LcObject DocObj { get; set; }
        /// <summary>
        /// 关联的渲染对象
        /// </summary>
        public object RenderObj { get; set; }
        /// <summary>
        /// 计算世界矩阵
        /// </summary>
        public virtual Matrix4 ComputeWorldMatrix(Matrix4 target = null)
        {
            // Reading Parent.WorldMatrix recursively fills the ancestors' caches from the root
            // down.
            var parentMat4 = Parent?.WorldMatrix;
            var ret = target ?? new Matrix4();

            // A missing or identity parent matrix skips the multiplication. Otherwise the result
            // is parent × local, so the parent's transform is applied after this node's.
            if (parentMat4 != null && !parentMat4.IsIdentity())
            {
                ret.MultiplyMatrices(parentMat4, Transform.Matrix);
            }
            else
            {
                ret.Copy(Transform.Matrix);
            }

            return ret;
        }
        /// <summary>
        /// 标记为删除
        /// </summary>
        public void MarkErase()
        {
            // Only marks the node; it stays in its parent's list until ClearErasedChildren runs on
            // that parent.
            this.DirtyType = DirtyType.Delete;
        }
        /// <summary>
        /// 清除删除的子对象
        /// 
        /// 在唯一线程任务执行过程中，删除的对象并不真正擦除，
        /// 通过事务的说明文件，模拟执行新文件的还原过程。
        /// 
        /// 全部任务完成后，清除删除的对象
        /// </summary>
        public virtual ModelObject ClearErasedChildren()
        {
            // The base has no child list of its own to prune, so it returns this for chaining.
            return this;
        }
        /// <summary>
        /// 重置BoundingBox缓存
        /// </summary>
        public void ResetBBox()
        {
            // Leaves _worldMat4 in place; ResetWorldMatrix clears that cache.
            localBBox = null;
            objBBox = null;
            worldBBox = null;
        }
        /// <summary>
        /// 重置世界矩阵
        /// </summary>
        public void ResetWorldMatrix()
        {
            _worldMat4 = null;
            // The world box depends on the world matrix, so it is dropped too, while the object
            // and local boxes stay valid.
            worldBBox = null;
        }
        /// <summary>
        /// 计算对象包围盒
        /// </summary>
        public virtual Box3 ComputeBoundingBox(Box3 target = null)
        {
            target = target ?? new Box3();
            // Emptied first so that a reused target does not keep old bounds; a node with no
            // children gets an empty box.
            target.MakeEmpty();
            
            if(Children != null)
            {
                foreach(var c in Children)
                {
                    target.Union(c.ObjBBox);
                }
            }

            // The children's boxes are in this node's frame; applying Transform.Matrix moves their
            // union into the parent's frame.
            target.ApplyMatrix4(Transform.Matrix);

            return target;
        }
        /// <summary>
        /// 遍历
        /// </summary>
        /// <param name="ignoreDeleteObj">是否过滤擦除对象</param>
        public ModelObject Traverse(Action<ModelObject> action, bool ignoreDeleteObj = true)
        {
            Traverse(this, action, ignoreDeleteObj);
            return this;
        }
        /// <summary>
        /// 遍历
        /// </summary>
        private static void Traverse(ModelObject mob, Action<ModelObject> action, bool ignoreDeleteObj = true)
        {
            // Visits parents before children. An erased node is skipped together with its whole
            // subtree, even if some descendants are not erased.
            if(mob.dirtyType == DirtyType.Delete && ignoreDeleteObj) return;

            action(mob);
            
            if(mob.Children != null)
            {
                foreach(var c in mob.Children)
                {
                    Traverse(c, action, ignoreDeleteObj);
                }
            }
        }
        /// <summary>
        /// 判断当前模型是否可编辑
        /// </summary>
        public bool IsEditable()
        {
            // The level record that matches this object's own document decides whether it is
            // editable.
            var lastDoc = DocObj?.Document;
            LcLevel lvl = GetLevel()?.Levels?.FirstOrDefault(l => l.Document == lastDoc);

            if(lvl == null)
            {
                // 空间下的对象都可编辑
                return true;
            }

            // Among the building's levels that share lvl's drawing frames, only the first one
            // found counts as editable; a later level with the same frames returns false.
            return GetBuilding()
                .Buildings.FirstOrDefault(b => b.Document == lastDoc)
                .Levels.FirstOrDefault(l => lvl.DrawingFrames.SequenceEqual(l.DrawingFrames)) == lvl;
        }

        /// <summary>
        /// 射线投影，在派生类重写，填充交集数据
        /// </summary>
        public virtual void Raycast(Raycaster raycaster, ListEx<ModelIntersection> intersects = null)
        {

        }

        /// <summary>
        /// 对象相交处理
        /// </summary>
        public ListEx<ModelIntersection> IntersectObject(Raycaster raycaster, ListEx<ModelIntersection> intersects = null)
        {
            // A list passed in by the caller is appended to and then sorted as a whole, earlier
            // entries included.
            intersects = intersects??new ListEx<ModelIntersection>();
            DoIntersect(raycaster, intersects);
            intersects.Sort(IntersectSort);
            return intersects;
        }
        /// <summary>
        /// 执行相交
        /// </summary>
        private void DoIntersect(Raycaster raycaster, ListEx<ModelIntersection> intersects)
        {
            // A hidden render object ends the walk here, so none of its descendants are tested.
            if (RenderObj is Object3D obj3D && !obj3D.visible)
            {
                return;
            }

            // Example: Min (0,0,0) and Max (4,2,0) give a z extent of 0. When any extent of the
            // box is flat under FloatEQ, the node goes to Raycast without relying on the ray-box
            // test.
            var wvec = WorldBBox.Max - WorldBBox.Min;
            if (wvec.X.FloatEQ(0, 1) || wvec.Y.FloatEQ(0, 1) || wvec.Z.FloatEQ(0, 1)
                || raycaster.ray.IntersectsBox(WorldBBox)
                || WorldBBox.ContainsPoint(raycaster.ray.Origin))
            {
                // Children are tested only after this node's box passes, so a subtree off the ray
                // is skipped as a whole.
                Raycast(raycaster, intersects);
                if (Children != null)
                {
                    foreach (var child in Children)
                    {
                        child.DoIntersect(raycaster, intersects);
                    }
                }
            }
        }
        /// <summary>
        /// 相交点排序，按距离大小排序
        /// </summary>
        private int IntersectSort(ModelIntersection first, ModelIntersection second)
        {
            // Example: distances 3.5 and 2.0 give 1.5, so the comparison returns 1 and the 2.0 hit
            // sorts first.
            var v = first.distance - second.distance;
            return v != 0 ? (v > 0 ? 1 : -1) : 0;
        }

        /// <summary>
        /// 获取所属楼层
        /// </summary>
        public ModelLevel GetLevel()
        {
            // The id stack filled by SerachTypeUp is thrown away here.
            Stack<long> stack;
            return SerachTypeUp<ModelLevel, ModelBuilding>(this, out stack);
        }
        /// <summary>
        /// 获取所属场地
        /// </summary>
        public ModelSite GetSite()
        {
            Stack<long> stack;
            return SerachTypeUp<ModelSite, ModelArea>(this, out stack);
        }
        /// <summary>
        /// 获取所属块参照
        /// </summary>
        public ModelBlockRef GetBlockRef()
        {
            Stack<long> stack;
            return SerachTypeUp<ModelBlockRef, ModelArea>(this, out stack);
        }
        /// <summary>
        /// 获取所属筑
        /// </summary>
        public ModelBuilding GetBuilding()
        {
            Stack<long> stack;
            return SerachTypeUp<ModelBuilding, ModelArea>(this, out stack);
        }
        
        /// <summary>
        /// 获取所属筑及路径
        /// </summary>
        public ModelBuilding GetBuilding(out List<long> idpath)
        {
            Stack<long> stack;
            var ret = SerachTypeUp<ModelBuilding, ModelArea>(this, out stack);
            // A Stack enumerates the last pushed item first, so idpath is in pop order.
            idpath = stack.ToList();
            return ret;
        }
        /// <summary>
        /// 获取所属建筑上下文
        /// </summary>
        public BuildingContext GetBuildingContext()
        {
            // Returns null when no building is found.
            return GetBuilding()?.BuildingContext;
        }

        /// <summary>
        /// Appends ids while walking upward, so the list runs from this node toward the root. A
        /// level group adds the id of its level record for the given document, and a building adds
        /// its matching record id and stops. A group or site adds its DocObj id or "-1", and a site
        /// then stops; other types pass straight to their parent. A level or building with no
        /// record for the document throws.
        /// </summary>
        public void GetParent(List<string> objects,LcDocument document)
        {
            // Checked before ModelGroup, so a level that is also a group takes this branch. A
            // level that is not a group adds nothing and stops here.
            if (this is ModelLevel)
            {
                ModelLevel level=this as ModelLevel;
                if (this is ModelGroup)
                {
                    var currentLevel = level.Levels.FirstOrDefault(x => x.Document == document);
                    if (currentLevel != null)
                    {
                        objects.Add(currentLevel.Id.ToString());
                        level.Parent?.GetParent(objects, document);
                    }
                    else
                    {
                        throw new Exception("未找到对应的楼层");
                    }
                }

            }
            else if (this is ModelBuilding)
            {
                ModelBuilding building= this as ModelBuilding;
                var currentBuilding = building.Buildings.FirstOrDefault(x => x.Document == document);
                if (currentBuilding != null)
                {
                    objects.Add(currentBuilding.Id.ToString());
                }
                else
                {
                    throw new Exception("未找到对应的building");
                }

            }
            else if (this is ModelGroup)
            {
                ModelGroup grounp=this as ModelGroup;
                if(grounp.DocObj!=null)
                {
                    objects.Add(grounp.DocObj?.Id.ToString());
                }
                else
                {
                    objects.Add("-1");
                }
                this.Parent?.GetParent(objects,document);
            }
            else if (this is ModelSite)
            {
                ModelSite site = this as ModelSite;
                if(site.DocObj!=null)
                {
                    objects.Add(site.DocObj?.Id.ToString());
                }
                else
                {
                    objects.Add("-1");
                }
                return;
            }
            else
            {
                this.Parent?.GetParent(objects, document);
            }

        }

        /// <summary>
        /// Adds this node if it is a ModelNode, then each direct child that is a ModelNode, without
        /// descending into that child. Any other child is searched recursively and its results are
        /// appended.
        /// </summary>
        public List<ModelNode> GetAllNodes()
        {
            var resretNode = new List<ModelNode>();
            if (this is ModelNode)
            {
                resretNode.Add(this as ModelNode);
            }
            if(this.Children == null || this.Children.Count()==0) return resretNode;
            foreach(var child in this.Children)
            {
                if(child is ModelNode)
                {
                    if(!resretNode.Contains(child as ModelNode))
                    {
                        resretNode.Add(child as ModelNode);
                    }
                }
                else
                {
                    resretNode.AddRange( child.GetAllNodes());
                }
            }
            return resretNode;
        }

        /// <summary>
        /// A match needs both the same Id and the same runtime type, so two elements of different
        /// types with Id 7 are not confused. A matching child node is added without searching below
        /// it, while any other child is searched recursively.
        /// </summary>
        public List<ModelNode> GetEleNodes(LcObject ele)
        {
            var resretNode = new List<ModelNode>();
            if (this is ModelNode)
            {
                if(((this as ModelNode).Element3d as LcObject)?.Id== ele.Id&& 
                    (this as ModelNode).Element3d.GetType() == ele.GetType())
                {
                    resretNode.Add(this as ModelNode);
                }
            }
            if(this.Children==null||this.Children.Count()==0) return resretNode;
            foreach(var child in this.Children)
            {
                if (child is ModelNode)
                {
                    if ((child as ModelNode).Element3d is LcObject &&
                        ((child as ModelNode).Element3d as LcObject).Id == ele.Id 
                        &&(child as ModelNode).Element3d.GetType()== ele.GetType())
                    {
                        if (!resretNode.Contains(child as ModelNode))
                        {
                            resretNode.Add(child as ModelNode);
                        }
                        continue;
                    }
                }
                resretNode.AddRange(child.GetEleNodes(ele));
            }
            return resretNode ;
        }

        /// <summary>
        /// Pre-multiplies in place: matrix becomes Transform × matrix, then the parent's transform
        /// is applied, and so on upward. The walk stops after applying a ModelBuilding parent's
        /// transform, so that building's ancestors are left out; with no building ancestor the walk
        /// reaches the root.
        /// </summary>
        public Matrix4 GetMatrix4(Matrix4 matrix)
        {
            matrix.MultiplyMatrices(Transform.Matrix, matrix);
            if (Parent != null && Parent is ModelBuilding)
            {
                matrix.MultiplyMatrices(Parent.Transform.Matrix, matrix);
                return matrix;
            }
            else if (Parent != null)
            {
                Parent.GetMatrix4(matrix);
            }
            return matrix;
        }

        public ModelObject SearchModelObject(IEnumerable<string> idPath)
        {
            // Example: on a node whose DocObj.Id is 7, the path ["7","12"] skips "7" and returns
            // the child whose DocObj.Id is 12. Any unmatched id returns null, and an empty path
            // returns this node.
            int startindex = 0;
            if (DocObj != null)
            {
                if (idPath.FirstOrDefault() == DocObj.Id.ToString())
                {
                    startindex = 1;
                }
            }
            ModelObject currentObj = this;
            foreach (var item in idPath.Skip(startindex))
            {
                // A child without a DocObj never matches.
                var img = currentObj.Children.FirstOrDefault(x => x.DocObj != null && x.DocObj.Id.ToString() == item);
                if(img!=null)
                {
                    currentObj = img;
                }
                else
                {
                    return null;
                }
            }
            return currentObj;
        }
    }
}
