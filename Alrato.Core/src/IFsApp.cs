namespace Alrato.Core
{
    /// <summary>
    /// 定义程序的抽象接口
    /// </summary>
    public interface IFsApp
    {
        /// <summary>
        /// 获取全局依赖注入IServiceProvider。
        /// </summary>
        IServiceProvider Services { get; }
    }
}
