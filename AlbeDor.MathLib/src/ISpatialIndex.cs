using System.Collections.Generic;

namespace AlbeDor.MathLib
{
    //空间索引接口
    public interface ISpatialIndex<T> where T:IBoundingBox
    {
        /// <summary>
        /// Items are located by their BoundingBox at insertion time.
        /// </summary>
        void Add(T item);
        void AddRange(IEnumerable<T> items);

        /// <summary>
        /// Finds the item by its current BoundingBox, so it can miss if that box changed after
        /// insertion.
        /// </summary>
        bool Remove(T item);
        /// <summary>
        /// 移除指定元素，通过老包围盒查找，兼容IBounding在包围盒更新后结算错误的问题
        /// </summary>
        bool Remove(T item, Box2 oldBox);
        /// <summary>
        /// 要求IRenderObject.BoundingBox在调用前还没有更新
        /// </summary>
        void Update(T item, Box2 oldBox);
        /// <summary>
        /// Returns how many of the given items were actually removed.
        /// </summary>
        int RemoveRange(IEnumerable<T> items);

        /// <summary>
        /// 执行搜索查询。
        /// </summary>
        /// <param name="queryBox">搜索边框</param>
        /// <param name="maxCount">要返回的最大的元素数量</param>
        /// <returns>与搜索边框相交的元素列表。</returns>
        List<T> Search(Box2 queryBox, int maxCount = 0);
    }
}

namespace AlbeDor.MathLib
{
    /// <summary>
    /// A spatial index of any IBoundingBox items.
    /// </summary>
    public interface ISpatialIndex : ISpatialIndex<IBoundingBox>
    {
    }
}
