/*
 * Element-set contract that combines a recordable indexed collection and a bounding box. It offers
 * single and bulk insert and remove, combination sets and an element list.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    /// <summary>
    /// 元素集合接口
    /// </summary>
    public interface IElementSet : ILcCollection, IBoundingBox
    {
        /// <summary>
        /// 添加元素
        /// <para>不会更新Elements集合</para>
        /// </summary>
        /// <param name="element"></param>
        void InsertElement(LcElement element);
        /// <summary>
        /// 删除元素
        /// <para>不会通知组合集合删除元素</para>
        /// </summary>
        /// <param name="element">元素</param>
        /// <returns>删除成功返回true，没L回false</returns>
        bool RemoveElement(LcElement element);
        void InsertElements(IEnumerable<LcElement> elements);
        /// <summary>
        /// Bulk counterparts of InsertElement and RemoveElement; unlike RemoveElement, this removal
        /// returns no result.
        /// </summary>
        void RemoveElements(IEnumerable<LcElement> elements);
        CombinationSetCollection CombinationSets { get; set; }
        ElementCollection Elements { get; }
        /// <summary>
        /// Switch for whether the set raises its changed events.
        /// </summary>
        bool IsFireChangedEvent { get; set; }
    }

}
