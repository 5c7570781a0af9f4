/*
 * Filter option with a settable Id and Name, display text and a category; IEquatable makes
 * implementers define equality between items.
 */
using System;

namespace AlbeDor.Core.Filters
{
    /// <summary>
    /// 过滤条件选项接口
    /// </summary>
    public interface IFilterConditionItem : IEquatable<IFilterConditionItem>
    {
        string Id { get; set; }
        string Name { get; set; }
        string GetDisplayText();
        string GetCategory();
    }
}
