/*
 * Base for projection steps, each applying one rule set to a shared ProjectionContext.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 投影计算类，继承的类需要实现Process方法，Process中实现的是一套独立运算法则，如遮挡、筛选、合并等
    /// </summary>
    public abstract class ProjectioinProcessor
    {
        public abstract void Process(ProjectionContext context);
    }
}
