/*
 * Represents a site whose children are groups held in a thread-safe list. Adding sets each group's
 * Parent before marking it Add, so the dirty mark reaches the site and its ancestors. Removing
 * only marks the groups and their children as erased. ClearErasedChildren later drops the erased
 * groups from the list and detaches them, and SearchModelObject walks an id path down from the
 * site.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    /// <summary>
    /// 场地
    /// </summary>
    public class ModelSite : ModelObject
    {
        /// <summary>
        /// 获得所有子节点
        /// </summary>
        public override IEnumerable<ModelObject> Children => Groups;
        /// <summary>
        /// 所属区域
        /// </summary>
        public ModelArea Area => Parent as ModelArea;
        /// <summary>
        /// 分组集合
        /// </summary>
        public virtual IEnumerable<ModelGroup> Groups { get; } = new ThreadSafeList<ModelGroup>();

        public ModelSite()
        {

        }

        /// <summary>
        /// 添加分组
        /// </summary>
        public virtual ModelSite AddGroups(params ModelGroup[] groups)
        {
            var groupList = Groups as ThreadSafeList<ModelGroup>;

            foreach (var group in groups)
            {
                // Parent must be set before the DirtyType assignment, or MarkParentChainDirty
                // would find no ancestor to notify.
                group.Parent = this;
                groupList.Add(group);
                group.DirtyType = DirtyType.Add;
            }
            return this;
        }
        /// <summary>
        /// 移除分组
        /// </summary>
        public virtual ModelSite RemoveGroups(params ModelGroup[] groups)
        {
            var groupList = Groups as ThreadSafeList<ModelGroup>;
            foreach (var group in groups)
            {
                // The groups stay in the list until ClearErasedChildren runs.
                group.MarkEraseAllChildren();
                group.MarkErase();
            }
            return this;
        }
        /// <summary>
        /// 移除分组
        /// </summary>
        public virtual ModelSite RemoveGroups(int len, ModelGroup[] groups)
        {
            var groupList = Groups as ThreadSafeList<ModelGroup>;
            // A len larger than groups.Length throws IndexOutOfRangeException.
            for (int i = 0; i < len; i++)
            {
                // This overload marks only the first len groups and their children as erased.
                groups[i].MarkEraseAllChildren();
                groups[i].MarkErase();
            }
            return this;
        }

        /// <summary>
        /// 清除已删除分组
        /// </summary>
        public override ModelObject ClearErasedChildren()
        {
            var glist = Groups as ThreadSafeList<ModelGroup>;
            // Walks backwards so that RemoveAt does not shift the items still to be visited.
            for (int i = glist.Count - 1; i >= 0; i--)
            {
                var group = glist[i];

                if (group.DirtyType == DirtyType.Delete)
                {
                    // Clearing Parent detaches the group, so later dirty marks on it no longer
                    // reach this site.
                    group.Parent = null;
                    glist.RemoveAt(i);
                }
            }
            return base.ClearErasedChildren();
        }
        /// <summary>
        /// 搜索路径对象
        /// </summary>
        public ModelObject SearchModelObject(IEnumerable<string> idPath)
        {
            // A leading id equal to this site's own DocObj id is skipped. Each later id must match
            // a child's DocObj id in turn, or null is returned.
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
                var img = currentObj.Children.FirstOrDefault(x => x.DocObj != null && x.DocObj.Id.ToString() == item);
                if (img != null)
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
