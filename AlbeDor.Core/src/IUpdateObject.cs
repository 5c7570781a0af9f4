using AlbeDor.MathLib;
namespace AlbeDor.Core
{
    /// <summary>
    /// 开洞管理更新相关接口
    /// 
    /// </summary>
    public interface IUpdateObject
    {
        /// <summary>
        /// 判定该对象打碎后是否要更新开洞
        /// </summary>
        bool NeedUpdate { get; }
        /// <summary>
        /// 判定该对象更新开洞的外边界值（墙体大于100，其他可以判定为0）
        /// </summary>
        Box2 BoundingBox { get; }
    }
}
