using System;
using System.Collections.Generic;

namespace AlbeDor.Core.Filters
{

    /// <summary>
    /// 过滤条件接口
    /// </summary>
    public interface IFilterCondition
    {
        /// <summary>
        /// 唯一ID
        /// </summary>
        string FilterId { get; }


        /// <summary>
        /// 显示名称
        /// </summary>
        string FilterName { get; }

        /// <summary>
        ///  评估元素
        /// </summary>
        bool Evaluate(LcElement element);

        /// <summary>
        /// 获取可用的选项
        /// </summary>
        /// <returns></returns>
        List<IFilterConditionItem> GetAvailableItems();

        /// <summary>
        /// 获取条件数据（用于保存）
        /// </summary>
        object GetConditionData();

        /// <summary>
        /// 设置条件数据
        /// </summary>
        void SetConditionData(object data);

        /// <summary>
        /// 数据变化事件
        /// </summary>
        event EventHandler ItemsChanged;
    }
}
