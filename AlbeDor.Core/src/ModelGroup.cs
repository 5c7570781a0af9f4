/*
 * Defines the group node of the model tree and its variants for free elements, levels, block
 * references and LcGroup groups. A group keeps child groups and leaf nodes in two thread-safe
 * lists exposed only as IEnumerable. Adding a child sets its Parent and flags it Add. Deletion is
 * marked first and purged later by ClearErasedChildren. SrcType is set by each subclass
 * constructor to record the kind of document object the group came from.
 */
using AlbeDor.MathLib;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using AlbeDor.Core.Elements;

namespace AlbeDor.Core
{
    /// <summary>
    /// 模型图元组，分为三种类型:
    /// 1. 基本模型图元，没有子物
    /// 2. 嵌套模型图元组，嵌套模型图元，和模型图元
    /// 3. 引用模型图元，类似嵌套图元，但每个子图元和LcDocument中的对象一一对应
    /// </summary>
    public class ModelGroup : ModelObject
    {
        public IEnumerable<ModelNode> Nodes { get; } = new MathLib.ThreadSafeList<ModelNode>();
        public IEnumerable<ModelGroup> Groups { get; } = new MathLib.ThreadSafeList<ModelGroup>();
        /// <summary>
        /// Child groups are enumerated before nodes.
        /// </summary>
        public override IEnumerable<ModelObject> Children => Groups.Concat<ModelObject>(Nodes);
        public virtual ModelGroup AddGroups(params ModelGroup[] groups)
        {
            var gList = Groups as MathLib.ThreadSafeList<ModelGroup>;
            foreach (var g in groups)
            {
                g.Parent = this;
                gList.Add(g);
                g.DirtyType = DirtyType.Add;
            }
            return this;
        }
        public virtual ModelGroup AddNodes(params ModelNode[] nodes)
        {
            var nodeList = Nodes as MathLib.ThreadSafeList<ModelNode>;
            foreach (var node in nodes)
            {
                node.Parent = this;
                nodeList.Add(node);
                node.DirtyType = DirtyType.Add;
            }
            return this;
        }
        /// <summary>
        /// A child that is neither a ModelNode nor a ModelGroup is ignored.
        /// </summary>
        public ModelGroup Add(ModelObject child)
        {
            if(child is ModelNode node)
            {
                AddNodes(node);
            }
            else if(child is ModelGroup group)
            {
                AddGroups(group);
            }
            return this;
        }
        public override ModelObject ClearErasedChildren()
        {
            // 注意List.Remove中，对外部ForEach不友好
            // 因此需要显式访问groups
            {
                var groups = Groups as MathLib.ThreadSafeList<ModelGroup>;
                // Both loops run backwards so RemoveAt does not shift entries that have not been
                // checked yet.
                for (int i = groups.Count - 1; i >= 0; i--)
                {
                    var g = groups[i];
                    if (g.DirtyType == DirtyType.Delete)
                    {
                        groups.RemoveAt(i);
                        g.Parent = null;
                    }
                }
            }
            {
                var nodes = Nodes as MathLib.ThreadSafeList<ModelNode>;
                for (int i = nodes.Count - 1; i >= 0; i--)
                {
                    var node = nodes[i];
                    if (node.DirtyType == DirtyType.Delete)
                    {
                        nodes.RemoveAt(i);
                        node.Parent = null;
                    }
                }
            }
            return this;
        }
        /// <summary> 1. 一般用于子物整体删除 2. ModelSite重新生成前的清理 </summary> 
        public ModelGroup MarkEraseAllChildren()
        {
            (Groups as MathLib.ThreadSafeList<ModelGroup>).ForEach(g => g.MarkErase());
            (Nodes as MathLib.ThreadSafeList<ModelNode>).ForEach(n => n.MarkErase());
            // Marked children stay in Groups and Nodes until a later ClearErasedChildren removes
            // them.
            return this;
        }
        /// <summary>
        /// Clear also detaches Parent but leaves the children in the lists; ClearErasedChildren
        /// still has to purge them.
        /// </summary>
        public ModelGroup Clear()
        {
            (Groups as MathLib.ThreadSafeList<ModelGroup>).ForEach(g => { g.MarkErase(); g.Parent = null; });
            (Nodes as MathLib.ThreadSafeList<ModelNode>).ForEach(n => { n.MarkErase(); n.Parent = null; });
            return this;
        }

        // ModelElement的一些属性依赖于LcElement，如可见性
        public virtual void ApplyDocObjTransform() { }
        /// <summary>
        /// Stays at its default for a plain ModelGroup, since only subclass constructors assign it.
        /// </summary>
        public GroupSrcType SrcType { get; protected set; }
    }
    /// <summary> 自由物，来自自由元素 </summary>
    public class ModelFreeGroup : ModelGroup
    {
        public ModelFreeGroup()
        {
            SrcType = GroupSrcType.Free;
        }
    }
    /// <summary> 楼层，来自楼层 </summary>
    public class ModelLevel : ModelGroup
    {
        /// <summary>
        /// Levels and LevelSpaces are parallel lists, where index i pairs a level with its space
        /// group.
        /// </summary>
        public ListEx<LcLevel> Levels = new ListEx<LcLevel>();
        public ListEx<ModelGroup> LevelSpaces = new ListEx<ModelGroup>();
        public ModelLevel()
        {
            SrcType = GroupSrcType.Level;
        }
        public void AddLcLevel(LcLevel level)
        {
            Levels.Add(level);
            // The level's LevelSpace becomes the DocObj of a new child group, so it is also
            // reachable through Children.
            var space = new ModelGroup { DocObj = level.LevelSpace };
            LevelSpaces.Add(space);
            AddGroups(space);
        }

        public ModelGroup GetLevelSpace(LcLevel level)
        {
            // Returns null for a level that was never added through AddLcLevel.
            var index = Levels.IndexOf(level);
            if (index >= 0)
                return LevelSpaces[index];
            return null;
        }
        public override Box3 ComputeBoundingBox(Box3 target = null)
        {
            var bbox = base.ComputeBoundingBox(target);
            var isempty = bbox.IsEmpty();

            return bbox;
        }
    }
    /// <summary> 引用图元，来自LcBlockRef及其子类 </summary>
    public class ModelBlockRef : ModelGroup
    {
        /// <summary>
        /// Leaves BlkRef null and SrcType at its default.
        /// </summary>
        public ModelBlockRef() { }
        public ModelBlockRef(LcBlockRef blkref)
        {
            BlkRef = blkref;
            Name = blkref.Name;
            SrcType = GroupSrcType.Block;
        }
        public ModelBlockRef(LcBlockRef3 blkref)
        {
            BlkRef = blkref;
            Name = blkref.Name;
            SrcType = GroupSrcType.Block;
        }
        public IElementContainerRef BlkRef
        {
            // BlkRef is a typed view of DocObj; the setter stores null for a value that is not an
            // LcElement.
            get => DocObj as IElementContainerRef;
            private set => DocObj = value as LcElement;
        }
        public override void ApplyDocObjTransform()
        {
            base.ApplyDocObjTransform();
            // An LcBlockRef contributes only its insert point and a rotation about Z taken from
            // its matrix, while an LcBlockRef3 copies its full 3D transform.
            if (BlkRef is LcBlockRef)
            {
                var bakRef = BlkRef as LcBlockRef;
                Transform.Position.Copy(bakRef.InsertPoint);
                Transform.Euler.Set(0, 0, bakRef.Matrix.GetAngle());
            }
            else if (BlkRef is LcBlockRef3)
            {
                var bakRef = BlkRef as LcBlockRef3;
                Transform.Copy(bakRef.Transform3d);
            }
        }
    }
    /// <summary> group模型组类型 </summary>
    public class ModelLcGroup : ModelGroup
    {
        public ModelLcGroup(LcGroup grp)
        {
            LcGroup = grp;
            Name = grp.Name;
            SrcType = GroupSrcType.Group;
        }
        /// <summary>
        /// Like BlkRef, this reads and writes DocObj, so the group keeps no separate reference.
        /// </summary>
        public LcGroup LcGroup { get => DocObj as LcGroup; set => DocObj = value; }
    }
}
