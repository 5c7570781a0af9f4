namespace AlbeDor.MathLib
{
    //全局空间索引接口
    public interface IGlobalSpatialIndex<T> : ISpatialIndex<T>where T:IBoundingBox
    {
        /// <summary>
        /// 添加到全局，不会参与四叉树分割
        /// </summary>
        void AddGlobal(T item);
        /// <summary>
        /// 从全局移除
        /// </summary>
        bool RemoveGlobal(T item);
    }
}

namespace AlbeDor.MathLib
{
    /// <summary>
    /// A global spatial index of any IBoundingBox items.
    /// </summary>
    public interface IGlobalSpatialIndex : IGlobalSpatialIndex<IBoundingBox>, ISpatialIndex
    {
    }
}
