/*
 * Base class for per-element-type handlers, chosen through NeedProcess and given DocData to reach
 * the document's shared collections and other processors. It is called as elements are inserted,
 * changed or removed in model space or in a container, and as they enter, leave or change inside
 * model frames. Every hook is virtual with an empty body, so a subclass overrides only the events
 * it needs.
 */
using AlbeDor.Core.Elements;

namespace AlbeDor.Core
{
    public abstract class ElementProcessor
    {
        /// <summary>
        /// Must be set before any hook runs, since overrides such as DrawingProcessor dereference
        /// it directly.
        /// </summary>
        internal DocModelData DocData;
        /// <summary>
        /// Returns true when this processor handles the element; DrawingProcessor matches only
        /// LcDrawing.
        /// </summary>
        public abstract bool NeedProcess(LcElement ele);
        #region 节点增删改
        // {主模型空间 建筑模型单元 L1模型单元 L2模型单元 插入块 外部参照 链接文件 图框}有统一的接口
        public virtual void InsertToModelSpace(LcElement ele) { }
        public virtual void ChangeInModelSpace(LcElement ele) { }
        public virtual void RemoveFromModelSpace(LcElement ele) { }

        public virtual void InsertToContainer(LcElement ele, IElementSet container) { }
        public virtual void ChangeInContainer(LcElement ele, IElementSet container) { }
        public virtual void RemoveFromContainer(LcElement ele, IElementSet container) { }
        #endregion

        #region 激活图元修改模型框时需要变化
        /// <summary>
        /// A null modelFrame stands for free space, as DrawingProcessor passes null when an element
        /// leaves or returns to the free set.
        /// </summary>
        public virtual void OnEnterModelFrame(LcBlockRef modelFrame, LcElement ele) { }
        public virtual void OnLeaveModelFrame(LcBlockRef modelFrame, LcElement ele) { }
        public virtual void OnChangeInModelFrame(LcBlockRef modelFrame, LcElement ele) { }
        public virtual void OnInsertLevelModelFrame(LcLevel level, LcBlockRef modelFrame, LcElement ele) { }
        public virtual void OnRemoveLevelModelFrame(LcLevel level, LcBlockRef modelFrame, LcElement ele) { }
        #region 辅助方法
        public void ChangeInSameFrame(LcElement ele, LcBlockRef frame)
        {
        }
        public void ChangeInDiffModelFrame(LcElement ele, LcBlockRef oldFrame, LcBlockRef newFrame)
        {
        }
        #endregion
        #endregion
    }
}
