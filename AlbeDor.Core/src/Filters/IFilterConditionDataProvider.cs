using System.Collections.Generic;

namespace AlbeDor.Core.Filters
{
    /// <summary>
    /// 过滤条件数据提供者接口
    /// </summary>
    public interface IFilterConditionDataProvider
    {
        /// <summary>
        /// 获取文档中可用的选项
        /// </summary>
        IEnumerable<IFilterConditionItem> GetAvailableItems(LcDocument document);

        /// <summary>
        /// 元素变化时尝试更新选项
        /// </summary>
        bool TryUpdate(LcDocument document, LcElement changedElement, ObjectChangeType changeType);
    }
}
