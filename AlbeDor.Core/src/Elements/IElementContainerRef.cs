namespace AlbeDor.Core.Elements
{

    /// <summary>
    /// 元素容器接口
    /// </summary>
    public interface IElementContainerRef
    {
        /// <summary>
        /// 元素容器
        /// </summary>
        ElementSpace Container { get; }
    }
}
